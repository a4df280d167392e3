using System;
using System.Linq;
using System.Collections.Generic;
using static Evritra.Server.Honolulu.Common.Repository.UpdatePackage;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class ComponentSorter<T>
    {
        private string _component;
        private string _category;
        private string _type;
        private T _value;
        private string _componentOut;

        //
        // Summary:
        //     The raw component name.
        public string component => _component;

        //
        // Summary:
        //     The category of the update.
        public string category => _category;

        //
        // Summary:
        //     The type of the repository.
        public string type => _type;

        //
        // Summary:
        //     The value to be sorted.
        public T value => _value;

        //
        // Summary:
        //     The component or category name for the Update Prioritization
        public string ComponentOut
        {
            get
            {
                if (!string.IsNullOrEmpty(_componentOut))
                {
                    return _componentOut;
                }

                return component;
            }
        }

        //
        // Summary:
        //     Initializes a new instance of the ComponentSorter`1.
        //
        // Parameters:
        //   component:
        //     The component name.
        //
        //   category:
        //     The category of the component.
        //
        //   type:
        //     The type of the component.
        //
        //   value:
        //     The element to be sorted.
        public ComponentSorter(string component, string category, string type, T value)
        {
            _component = component;
            _category = category;
            _type = type;
            _value = value;
        }

        //
        // Summary:
        //     Swaps the element between the two index positions.
        //
        // Parameters:
        //   kvArray:
        //     The kvArray.
        //
        //   i:
        //     One index position.
        //
        //   j:
        //     The other index position.
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     kvArray is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     i or j is not in the range.
        private static void Swap(ComponentSorter<T>[] kvArray, int i, int j)
        {
            if (kvArray == null)
            {
                throw new ArgumentNullException("kvArray");
            }

            if (i < 0 || i >= kvArray.Length)
            {
                throw new ArgumentOutOfRangeException("i");
            }

            if (j < 0 || j >= kvArray.Length)
            {
                throw new ArgumentOutOfRangeException("j");
            }

            object value = kvArray.GetValue(i);
            kvArray.SetValue(kvArray.GetValue(j), i);
            kvArray.SetValue(value, j);
        }

        //
        // Summary:
        //     Returns the sorted values of the array of indicated component.
        //
        // Parameters:
        //   kvArray:
        //     The kvArray.
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     kvArray is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     component, Index, or Count is not valid for kvArray.
        public static T[] Sort(ComponentSorter<T>[] kvArray)
        {
            if (kvArray == null)
            {
                throw new ArgumentNullException("kvArray");
            }

            int hitIndex = -1;
            foreach (KeyValuePair<string, XFirmwareUpdate> xFirmwareUpdate in XFirmwareUpdate.xFirmwareUpdates)
            {
                bool bManagedComponent = xFirmwareUpdate.Key.IndexOf("PRIMARY", StringComparison.OrdinalIgnoreCase) > 0
                    || xFirmwareUpdate.Key.IndexOf("BACKUP", StringComparison.OrdinalIgnoreCase) > 0;
                for (int i = hitIndex + 1; i < kvArray.Length; i++)
                {
                    if (XFirmwareUpdate.match(xFirmwareUpdate, kvArray[i].component, kvArray[i].category, bManagedComponent))
                    {
                        kvArray[i]._componentOut = bManagedComponent ? xFirmwareUpdate.Key : xFirmwareUpdate.Value.Category;
                        if (++hitIndex != i)
                        {
                            Swap(kvArray, hitIndex, i);
                        }
                    }
                }
            }

            if (hitIndex < kvArray.Length - 2)
            {
                Array.Sort(kvArray, hitIndex + 1, kvArray.Length - (hitIndex + 1), new ComponentComparer());
            }

            return kvArray.Select(x => x.value).ToArray();
        }

        [Serializable]
        private class ComponentComparer : IComparer<ComponentSorter<T>>
        {
            public int Compare(ComponentSorter<T> x, ComponentSorter<T> y)
            {
                int iComp = String.Compare(x.component, y.component, true);
                if (iComp == 0)
                {
                    int xType = string.IsNullOrEmpty(x.type)
                        ? 0
                        : TypeOptions.NosFirmware.Equals(x.type, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                    int yType = string.IsNullOrEmpty(y.type)
                        ? 0
                        : TypeOptions.NosFirmware.Equals(y.type, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                    return xType - yType;
                }

                return iComp;
            }
        }
    }
}
