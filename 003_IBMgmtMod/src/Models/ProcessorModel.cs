using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{
    /// <summary>
    /// Processor data grouped under the iBMC region. In the nullable fields, null means no value,
    /// which is distinct from zero.
    /// </summary>
    [Serializable]
    public class ProcessorModel
    {
        #region [iBMC]

        /// <summary>Version of the processor.</summary>
        public string productVersion;

        /// <summary>Number of cores for the processor.</summary>
        public int? cores;

        /// <summary>Number of enabled cores for the processor.</summary>
        public int? enabledCores;

        /// <summary>The Display name of the processor.</summary>
        public string displayName;

        /// <summary>Identifies the slot number of this physical resource within the managed system.</summary>
        public int? slot;

        /// <summary>The Socket of the processor.</summary>
        public string socket;

        /// <summary>The Family of the processor.</summary>
        public string family;

        /// <summary>The Speed of the processor.</summary>
        public double? speed;

        /// <summary>The manufacturer of the processor.</summary>
        public string manufacturer;

        /// <summary>
        /// The Core Setting of the processor.
        /// </summary>
        public CoreSetting coreSetting;

        /// <summary>The max speed of the processor, unit MHZ.</summary>
        public double? maxSpeedMHZ;

        public enum ProcessorFamilyEnum
        {
            Unknown = 2
        }

        /// <summary>
        /// coreValues stays null until it is assigned.
        /// </summary>
        public class CoreSetting
        {
            /// <summary>The attribute name for Core Setting.</summary>
            public string attributeName;

            /// <summary>
            /// Each core can be configured to the corresponding special value.
            /// </summary>
            public List<CoreValuePair> coreValues;
        }

        /// <summary>
        /// Both names start as empty strings rather than null, so they can be read without a null
        /// check.
        /// </summary>
        public class CoreValuePair
        {
            /// <summary>core number</summary>
            public int coreNumber;

            /// <summary>The valid value for this core.</summary>
            public string valueName = string.Empty;

            /// <summary>The display value.</summary>
            public string valueDisplayName = string.Empty;
        }

        #endregion
    }
}
