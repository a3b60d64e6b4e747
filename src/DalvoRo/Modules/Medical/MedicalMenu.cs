/*
 * Setup, MarkDirty and Update all have empty bodies, so calling them has no effect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.Medical
{
    internal static class MedicalMenu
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
