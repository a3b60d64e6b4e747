/*
 * Holds three static hooks for the fusion sync menu, Setup, MarkDirty and Update, each with an
 * empty body that returns at once.
 */
using LabFusion.Network;
using BoneLib;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync
{
    internal static class FusionSyncMenu
    {
        internal static void Setup()
        {
        }

        internal static void MarkDirty()
        {
        }

        internal static void Update()
        {
        }
    }
}
