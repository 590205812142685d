using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AshlandsDvergrMod
{
    public partial class AshlandsDvergrPlugin : BaseUnityPlugin
    {
    }
}
