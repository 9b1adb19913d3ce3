/*
 * Translates template element ids into hardware glyph element ids for three controller families,
 * selected by hardware type GUID. ToHardwareId picks a table through MapFor. It returns the
 * template id unchanged when the GUID has no table or the id has no entry.
 */
using System;
using System.Collections.Generic;

namespace Rewired {
    internal static class GlyphElementMap {
        private static readonly Guid GuidXboxOne = new Guid("19002688-7406-4f4a-8340-8d25335406c8");
        private static readonly Guid GuidXbox360 = new Guid("d74a350e-fe8b-4e9e-bbcd-efff16d34115");
        private static readonly Guid GuidSteam = new Guid("2694f4b9-9d84-4f55-9ee8-78fbba744b7d");
        private static readonly Guid GuidPS4 = new Guid("cd9718bf-a87a-44bc-8716-60a0def28a9f");
        private static readonly Guid GuidPS5 = new Guid("5286706d-19b4-4a45-b635-207ce78d8394");
        private static readonly Guid GuidPS3 = new Guid("71dfe6c8-9e81-428f-a58e-c7e664b7fbed");
        private static readonly Guid GuidSwitchPro = new Guid("7bf3154b-9db8-4d52-950f-cd0eed8a5819");

        // Template element id → hardware (glyph) element id, -1 = not mapped.
        private static readonly Dictionary<int, int> XboxLike = new Dictionary<int, int> {
            { 0, 0 }, { 1, 1 }, { 4, 6 }, { 5, 7 }, { 6, -1 }, { 7, 8 }, { 8, 9 }, { 9, -1 },
            { 10, 10 }, { 11, 4 }, { 12, 11 }, { 13, 5 }, { 14, 12 }, { 15, 13 }, { 19, 16 },
            { 20, 17 }, { 21, 18 }, { 22, 19 },
        };

        private static readonly Dictionary<int, int> PlayStation = new Dictionary<int, int> {
            { 0, 0 }, { 1, 1 }, { 4, 6 }, { 5, 7 }, { 6, -1 }, { 7, 8 }, { 8, 9 }, { 9, -1 },
            { 10, 10 }, { 11, 4 }, { 12, 11 }, { 13, 5 }, { 14, 12 }, { 15, 13 }, { 19, 18 },
            { 20, 19 }, { 21, 20 }, { 22, 21 },
        };

        /// <summary>
        /// Face buttons are swapped relative to the template: 4 and 5 trade places, and 8 maps to 6
        /// while 7 maps to 7.
        /// </summary>
        private static readonly Dictionary<int, int> SwitchPro = new Dictionary<int, int> {
            { 0, 0 }, { 1, 1 }, { 4, 5 }, { 5, 4 }, { 6, -1 }, { 7, 7 }, { 8, 6 }, { 9, -1 },
            { 10, 8 }, { 11, 10 }, { 12, 9 }, { 13, 11 }, { 14, 12 }, { 15, 13 }, { 19, 18 },
            { 20, 19 }, { 21, 20 }, { 22, 21 },
        };

        internal static int ToHardwareId(Guid hardwareTypeGuid, int templateElementId) {
            var map = MapFor(hardwareTypeGuid);
            if (map == null) return templateElementId;
            int hardware;
            // For example, template id 19 gives 18 with a PS4 GUID and 16 with an Xbox One GUID,
            // while id 2, absent from every table, comes back as 2.
            return map.TryGetValue(templateElementId, out hardware) ? hardware : templateElementId;
        }

        private static Dictionary<int, int> MapFor(Guid guid) {
            if (guid == GuidXboxOne || guid == GuidXbox360 || guid == GuidSteam) return XboxLike;
            if (guid == GuidPS4 || guid == GuidPS5 || guid == GuidPS3) return PlayStation;
            if (guid == GuidSwitchPro) return SwitchPro;
            // Any other GUID returns null, which makes ToHardwareId pass ids through unchanged.
            return null;
        }
    }
}
