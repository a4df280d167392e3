/*
 * Collects identity data for one server from a WBEM client at construction time and exposes it as
 * string properties. The properties start empty and stay empty when nothing is found. The
 * constructor runs GetFromIBMComputerSystem, GetFromIBMChassis and GetHostName in that order, and
 * the order matters: model, machine type, type-model text and serial number come from the first
 * source that supplies them, because the chassis step sets each one only while it is still empty.
 * Each step reads just the first instance returned and catches and logs its own exceptions, so a
 * failing step does not prevent the next.
 */
using Evritra.Server.Honolulu.Common.Logging;
using System;
using Wbem;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    #region Class: SystemGeneral
    /// <summary>
    /// This class encapsulates the retrieval of basic info from IBM_ComputerSystem,
    /// IBM_Chassis and CIM_DNSProtocolEndpoint via the CIM provider
    /// </summary>
    public class SystemGeneral
    {
        #region Properties

        /// <summary>
        /// Every backing field starts as an empty string, which the fill steps treat as not yet
        /// known.
        /// </summary>
        private string _uuid = "";
        private string _model = "";
        private string _serialNumber = "";
        private string _machineType = "";
        private string _systemTypeModelText = "";
        private string _manufacturer = "";
        private string _description = "";
        private string _packageType = "";
        private string _formType = "";
        private string _type = "";
        private string _serverName = "";

        public string uuid
        {
            get { return _uuid; }
            set { _uuid = value; }
        }
        public string model
        {
            get { return _model; }
            set { _model = value; }
        }
        public string serialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }
        public string machineType
        {
            get { return _machineType; }
            set { _machineType = value; }
        }
        public string systemTypeModelText
        {
            get { return _systemTypeModelText; }
            set { _systemTypeModelText = value; }
        }
        public string manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }
        public string description
        {
            get { return _description; }
            set { _description = value; }
        }
        public string packageType
        {
            get { return _packageType; }
            set { _packageType = value; }
        }
        public string formType
        {
            get { return _formType; }
            set { _formType = value; }
        }
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string serverName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }
        #endregion //Properties

        public SystemGeneral(WbemClient client)
        {
            try
            {
                GetFromIBMComputerSystem(client);
                GetFromIBMChassis(client);
                GetHostName(client);
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(
                    string.Format("Exception at system general: {0}, {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Manufacturer, description, type and form type are overwritten from the first IBM_Chassis
        /// instance. Machine type, model, type-model text and serial number are set here only if
        /// GetFromIBMComputerSystem left them empty.
        /// </summary>
        private void GetFromIBMChassis(WbemClient client)
        {
            try
            {
                CimInstanceList instances = client.EnumerateInstances("IBM_Chassis");
                // This only logs; for an empty list the loop below does nothing, so the fields
                // keep their earlier values.
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        string.Format("Get GetFromIBMChassis function gets no instance from class: {0}", "IBM_Chassis"));
                }

                foreach (CimInstance instance in instances)
                {
                    _manufacturer = CimUtil.getProperty(instance, "Manufacturer", "");
                    _description = CimUtil.getProperty(instance, "Description", "");

                    string model = CimUtil.getProperty(instance, "Model", "");
                    if (string.IsNullOrEmpty(_machineType))
                    {
                        // Machine type is the first four characters of the chassis Model, or the
                        // whole Model when it has four characters or fewer: "ABCD1234" gives
                        // "ABCD", and "AB" stays "AB".
                        _machineType = model.Length > 4 ? model.Substring(0, 4) : model;
                    }
                    if (string.IsNullOrEmpty(_model))
                    {
                        _model = model;
                    }
                    // Length > 3 guarantees the four characters Substring(0, 4) needs. A model of
                    // exactly four characters gives a text ending in a dash, so "ABCD" becomes
                    // "ABCD-", while "ABCD1234" becomes "ABCD-1234".
                    if (string.IsNullOrEmpty(_systemTypeModelText) &&
                        !string.IsNullOrEmpty(_model) && _model.Length > 3)
                    {
                        _systemTypeModelText = _model.Substring(0, 4) + "-" + _model.Substring(4);
                    }
                    if (string.IsNullOrEmpty(_serialNumber))
                    {
                        _serialNumber = CimUtil.getProperty(instance, "SerialNumber", "");
                    }

                    // The model variable is reused here to hold the raw PackageType value, with
                    // "0" passed to getProperty as the default.
                    model = CimUtil.getProperty(instance, "PackageType", "0");
                    // The class definition is requested with qualifiers and inherited properties
                    // (LocalOnly false) and limited to the two properties whose raw values are
                    // passed to CimUtil.getValueFromMapValue. It is fetched only once, because the
                    // loop ends after the first instance.
                    GetClassOpSettings gcos = new GetClassOpSettings("IBM_Chassis");
                    gcos.IncludeClassOrigin = true;
                    gcos.IncludeQualifiers = true;
                    gcos.LocalOnly = false;
                    gcos.PropertyList = new string[] { "PackageType", "ChassisPackageType" };
                    CimClass clazz = client.GetClass(gcos);
                    // _type comes from PackageType and _formType from ChassisPackageType, both
                    // resolved against the same class definition.
                    _type = CimUtil.getValueFromMapValue("PackageType", model, clazz);

                    model = CimUtil.getProperty(instance, "ChassisPackageType", "0");
                    _formType = CimUtil.getValueFromMapValue("ChassisPackageType", model, clazz);
                    // assume there's only one instance
                    break;
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(
                    string.Format("Exception at GetFromIBMChassis: {0}, {1}", ex.Message, ex.StackTrace));
            }
        }

        #region private methods

        private void GetFromIBMComputerSystem(WbemClient client)
        {
            try
            {
                CimInstanceList instances = client.EnumerateInstances("IBM_ComputerSystem");
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        string.Format("Get GetFromIBMComputerSystem function gets no instance from class: {0}", "IBM_ComputerSystem"));
                }

                foreach (CimInstance sys in instances)
                {
                    // find UUID
                    CimValueList valIdDesc = CimUtil.getValueArray(sys, "IdentifyingDescriptions");
                    // IdentifyingDescriptions and OtherIdentifyingInfo are read as parallel
                    // arrays: the description at index i names what the value at the same index
                    // holds.
                    CimValueList valOtherId = CimUtil.getValueArray(sys, "OtherIdentifyingInfo");

                    // If either array is missing, the loop exits without setting anything, which
                    // leaves these fields for the chassis step.
                    if (valIdDesc == null || valOtherId == null) break;

                    // try finding what we need
                    for (int i = 0; i < valIdDesc.Count; i++)
                    {
                        // A failure on one entry is swallowed, so the remaining entries are still
                        // examined; descriptions are compared case-insensitively under the current
                        // culture.
                        try
                        {
                            if (valIdDesc[i].ToString().Equals("CIM:GUID", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The GUID is trimmed and upper-cased; when OtherIdentifyingInfo
                                // is shorter than the descriptions, uuid becomes empty.
                                _uuid = (i < valOtherId.Count) ? valOtherId[i].Trim().ToUpper() : "";
                                continue;
                            }
                            if (valIdDesc[i].ToString().Equals("CIM:Model:SerialNumber", StringComparison.CurrentCultureIgnoreCase))
                            {
                                string valModelSn = (i < valOtherId.Count) ? valOtherId[i].Trim().ToUpper() : "";
                                if (!string.IsNullOrEmpty(valModelSn))
                                {
                                    // The value must split on ':' into exactly two parts. For
                                    // example, "abcd1234:sn0001" becomes "ABCD1234:SN0001" after
                                    // ToUpper, which gives model "ABCD1234", machine type "ABCD",
                                    // type-model text "ABCD-1234" and serial "SN0001". A value
                                    // with no colon, or with more than one, is ignored.
                                    string[] model_sn = valModelSn.Split(":".ToCharArray());
                                    if (model_sn.Length == 2)
                                    {
                                        if (string.IsNullOrEmpty(_model))
                                        {
                                            _model = model_sn[0];
                                        }
                                        // Machine type and type-model text are set together here,
                                        // and only when the model has at least four characters,
                                        // since both use Substring(0, 4).
                                        if (string.IsNullOrEmpty(_machineType) &&
                                            !string.IsNullOrEmpty(_model) && _model.Length > 3)
                                        {
                                            _machineType = _model.Substring(0, 4);
                                            _systemTypeModelText = _model.Substring(0, 4) + "-" + _model.Substring(4);
                                        }
                                        if (string.IsNullOrEmpty(_serialNumber))
                                        {
                                            _serialNumber = model_sn[1];
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // assume there's only one system
                    break;
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(
                    string.Format("Exception at GetFromIBMComputerSystem: {0}, {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Hostname is taken from the first CIM_DNSProtocolEndpoint instance only; when there is
        /// none, serverName stays empty.
        /// </summary>
        private void GetHostName(WbemClient client)
        {
            string className = "CIM_DNSProtocolEndpoint";
            try
            {
                CimInstanceList instances = client.EnumerateInstances(className);
                if (instances == null || instances.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info(
                        string.Format("Get GetHostName function gets no instance from class: {0}", "CIM_DNSProtocolEndpoint"));
                }

                foreach (CimInstance instance in instances)
                {
                    _serverName = CimUtil.getProperty(instance, "Hostname", "");
                    break;
                }
            } catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info(
                    string.Format("Exception at GetHostName: {0}, {1}", ex.Message, ex.StackTrace));
            }
        }
        #endregion // private methods
    }
    #endregion
}
