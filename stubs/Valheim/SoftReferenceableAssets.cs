/*
 * Stand-in for the game's soft-reference asset system, written for this plugin: asset ids parsed
 * from 32 hex digits, a catalogue of the game's prefabs under their ids, and soft references that
 * load from it. An asset loads once the world scene has loaded the game's content, or at any time
 * after MakeAllAssetsLoadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public uint u0, u1, u2, u3;

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text == null || text.Length != 32) return false;
            var parts = new uint[4];
            for (int i = 0; i < 4; i++)
                if (!uint.TryParse(text.AsSpan(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parts[i])) return false;
            id = new AssetID { u0 = parts[0], u1 = parts[1], u2 = parts[2], u3 = parts[3] };
            return true;
        }

        public bool Equals(AssetID o) => u0 == o.u0 && u1 == o.u1 && u2 == o.u2 && u3 == o.u3;
        public override bool Equals(object obj) => obj is AssetID o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(u0, u1, u2, u3);
        public override string ToString() => $"{u0:x8}{u1:x8}{u2:x8}{u3:x8}";
    }

    public static class Runtime
    {
        private static readonly Dictionary<AssetID, UnityEngine.Object> s_catalogue = new Dictionary<AssetID, UnityEngine.Object>();
        private static bool s_allLoadable;

        /// <summary>Lets every catalogued asset load, whether or not a scene has loaded it.</summary>
        public static void MakeAllAssetsLoadable()
        {
            _ = GameContent.Prefabs;
            s_allLoadable = true;
        }

        internal static void Register(string hex, UnityEngine.Object asset)
        {
            if (AssetID.TryParse(hex, out var id)) lock (s_catalogue) s_catalogue[id] = asset;
        }

        internal static UnityEngine.Object Load(AssetID id)
        {
            if (!s_allLoadable && ZNetScene.instance == null) return null;
            lock (s_catalogue) return s_catalogue.TryGetValue(id, out var asset) ? asset : null;
        }
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public SoftReference(AssetID assetID)
        {
            m_assetID = assetID;
            Asset = null;
        }

        private readonly AssetID m_assetID;
        public T Asset { get; private set; }

        /// <summary>Loads the asset now; true when it could be loaded.</summary>
        public bool Load()
        {
            Asset = Runtime.Load(m_assetID) as T;
            return Asset != null;
        }

        public override string ToString() => m_assetID + (Asset != null ? " (" + Asset.name + ")" : " (not loaded)");
    }
}
