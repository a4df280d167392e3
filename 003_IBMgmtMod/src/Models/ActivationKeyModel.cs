/*
 * Serializable data holders for one activation key: its identity, status, feature type, optional
 * expiry and use counters, and a list of identifier and identifier-type string pairs.
 */
using System;
using System.Collections.Generic;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.Models
{ 
    [Serializable]
    public class ActivationKeyModel
    {
        public string uuid;
        public string description;
        public string keyStatus;
        public int? keyFeatureType;
        public DateTime? keyExpirationDate;
        public int? keyUseLimit;
        public int? keyUseCount;
        public int? keyUseRemaining;
        public List<KeyIdentiferModel> keyIdentiferList;
    }

    public class KeyIdentiferModel
    {
        public string keyIdentifier;
        public string keyIdentifierType;
    }
}
