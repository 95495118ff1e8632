/*
 * Maps a workflow state's display name to a colour integer read from the local
 * WorkflowPlaceSortOrder table. Each result is cached in a static dictionary shared by all
 * instances. If the lookup throws, a colour derived from the name's hash code is returned instead,
 * and that colour is not cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class StateViewElementBehaviour : TitleAndTextViewElementBehaviour
    {
        private static readonly Dictionary<string, int> LoadedColors = new Dictionary<string, int>(30);
        
        /// <summary>
        /// Overlays a uint and an int on the same four bytes, so a uint colour value can be
        /// returned as an int bit for bit.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct ColorInt
        {
            [FieldOffset(0)] public uint unsigned;
            [FieldOffset(0)] public int signed;
        }

        /// <summary>
        /// The lock covers both the dictionary and the database read. The table is matched without
        /// regard to letter case, but the cache key is the exact name, so "Open" and "open" get
        /// separate entries. A name with no matching row caches 0.
        /// </summary>
        private static int GetColorForState(string stateDisplayName)
        {
            ColorInt converter = new ColorInt();
            try
            {
                lock (LoadedColors)
                {
                    if (LoadedColors.ContainsKey(stateDisplayName))
                    {
                        return LoadedColors[stateDisplayName];
                    }

                    using var conn = Services.Database.GetConnection();
                    var colorValue = conn.Table<WorkflowPlaceSortOrder>()
                        .Where(o => o.SortPlaceDisplayName.ToLower() == stateDisplayName.ToLower())
                        .FirstOrDefault()?.Colour ?? 0;
                    LoadedColors.Add(stateDisplayName, colorValue);
                    return colorValue;
                }
            }
            catch (Exception e)
            {
                Services.Log.Error(nameof(StateViewElementBehaviour), $"Error while getting color: {e}");
            }
            converter.signed = 0;

            if (stateDisplayName != null)
            {
                converter.signed = stateDisplayName.GetHashCode();
            }
            else
            {
                // A null name makes the dictionary lookup throw inside the try, so control lands
                // here. The method then returns 0xFF000000 read as a signed, negative int.
                converter.unsigned = 0xFF000000u;
            }

            return converter.signed;
        }

        public int GetColor()
        {
            return GetColorForState(
                GetDataSource().GetUntransformedValue(GetDataDescriptor(), ViewDescriptor.BindingType.Text)
                    .ToString());
        }
    }
}
