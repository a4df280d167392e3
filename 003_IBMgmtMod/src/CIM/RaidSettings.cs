/*
 * Builds the storage inventory of a server from CIM data read through a WbemClient, as a list of
 * RaidSettingsModel entries. Each IBM_RAIDController instance becomes one entry, holding its
 * drives, its firmware and its storage pools, and each pool has its volumes and member drives. M.2
 * drives of class IBM_MDiskDrive are added as one extra entry at the end of the list. Every lookup
 * goes through the client that callers pass in, and no state is kept between calls. Most failures
 * are caught and logged, so callers get partial or empty lists rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wbem;
using Wbem.BaseDataTypes;
using Evritra.Server.Honolulu.Common.Logging;
using Evritra.Server.Honolulu.IBMgmt.Mod.Models;

namespace Evritra.Server.Honolulu.IBMgmt.Mod.CIM
{
    /// <summary>
    /// Holds only constants and static methods, so calls share no state beyond the WbemClient they
    /// are given.
    /// </summary>
    public class RaidSettings
    {
        /// <summary>
        /// Codes found in the pool's RAIDLevel and SecondRAIDLevel properties, which
        /// GetStoragePools turns into a single reported RAID level.
        /// </summary>
        private const int DEFAULT_RAID = 255;
        private const int SPECIAL_RAID = 17;

        private const string MEDIA_SDS = "SDS";
        private const string VOLUME_RAID = "RAID";
        private const string VOLUME_NONRAID = "NON-RAID";


        //For M.2 raid info
        private const string RAID_M2_NAME = "ThinkSystem SSD";
        private const int M2_NOT_PRESENT = 0;
        private const int M2_PRESENT = 1;
        private const int M2_UNKNOWN = 2;

        /// <summary>
        /// Written as the diskState of every M.2 drive from GetM2DiskDrives, whatever the instance
        /// reports.
        /// </summary>
        const string M2_DISK_STATE = "Not Supported";

        //M.2 SSD Riser Card 

        //USWG will not provide _IBMPlanar class for ThinkSystem
        //But IBMM team offers a IPMI interface for it.
        //Reserve here and even ASU is not ready now.
        private const string IMM_METHOD_GET_IPMI_PROP = "GetIPMIPropertyValue";
        private const string IMM_IPMI_PROP_M2_TYPE = "/dc/ibmc/dm/planar/0/m2/type";

        // patched for newly project
        private const string CIM_PROP_REMAINING_LIFE = "RemainingLife";

        // public for test purpose;
        public static List<RaidSettingsModel> GetAllRaidConfigurations(WbemClient client)
        {
            // Controller entries come first and the M.2 entry comes last, so the order of the
            // combined list is fixed by the two calls below.
            LoggerWacPlugin.GetSingleton().Logger.Info("--start getting raid settings information.");
            List<RaidSettingsModel> raidModels = GetRaidConfigurations(client);
            List<RaidSettingsModel> m2Models = GetM2RaidConfigurations(client);
            // Both helpers build and return their own list, but the null checks keep the Concat
            // below from throwing if either ever yields null.
            if (raidModels == null)
            {
                raidModels = new List<RaidSettingsModel>();
            }

            if (m2Models == null)
            {
                m2Models = new List<RaidSettingsModel>();
            }

            return raidModels.Concat(m2Models).ToList();

        }

        // public for test purpose;
        public static List<RaidSettingsModel> GetRaidConfigurations(WbemClient client)
        {
            List<RaidSettingsModel> raidobjList = new List<RaidSettingsModel>();
            try
            {
                // DeepInheritance and LocalOnly=false make subclasses of IBM_RAIDController appear
                // with their inherited properties; with the defaults, inherited properties would
                // be left out.
                EnumerateInstancesOpSettings enumInstOpSettings = new EnumerateInstancesOpSettings("IBM_RAIDController");
                enumInstOpSettings.IncludeClassOrigin = true;
                enumInstOpSettings.IncludeQualifiers = true;
                enumInstOpSettings.LocalOnly = false;
                enumInstOpSettings.DeepInheritance = true; //  it is localonly / non deepninheritance by default
                CimInstanceList RAIDControllerConfigurations = client.EnumerateInstances(enumInstOpSettings);

                // An empty result is only logged, and the loop below then adds nothing.
                if (RAIDControllerConfigurations == null || RAIDControllerConfigurations.Count == 0)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info("GetRaidConfigurations gets no instance from class: IBM_RAIDController");
                }

                foreach (CimInstance RAIDcontrollerconfig in RAIDControllerConfigurations)
                {
                    RaidSettingsModel raidModel = new RaidSettingsModel();
                    raidModel.name = CimUtil.getProperty(RAIDcontrollerconfig, "ElementName");
                    raidModel.description = CimUtil.getProperty(RAIDcontrollerconfig, "Description");
                    // When Description is null or empty the ElementName is used, so the UI always
                    // has some text if the controller has a name.
                    if (string.IsNullOrEmpty(raidModel.description))
                    {
                        raidModel.description = raidModel.name;
                    }
                    raidModel.uuid = CimUtil.getProperty(RAIDcontrollerconfig, "UUID");

                    string mediaType = null;  //null for all media type of disks
                    // The drive list is built first because GetStoragePools matches pool members
                    // against it by name, so both lists share the same drive objects.
                    raidModel.diskDrives = GetDiskDrives(client, RAIDcontrollerconfig, mediaType);
                    raidModel.firmware = GetSoftwareIdentities(client, RAIDcontrollerconfig);
                    raidModel.storagePools = GetStoragePools(client, RAIDcontrollerconfig, raidModel.diskDrives);

                    raidobjList.Add(raidModel);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the walk, and the controllers already added are still
                // returned.
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetRaidConfigurations: " + ex.StackTrace);
            }
            LoggerWacPlugin.GetSingleton().Logger.Info("end getting raid confiurations information.");
            return raidobjList;
        }

        /// <summary>
        /// Builds the drive models for one controller (attach) or for the whole system when attach
        /// is null. A non-null mediaType keeps only drives whose mapped media type equals it, and
        /// null keeps every drive. The full CIM_DiskDrive enumeration is always fetched, because
        /// the firmware lookup below searches it by DeviceID. Any exception stops the walk and
        /// returns the drives collected so far.
        /// </summary>
        private static List<RaidDrivesModel> GetDiskDrives(WbemClient client, CimInstance attach, string mediaType)
        {
            List<RaidDrivesModel> drivesList = new List<RaidDrivesModel>();
            CimInstanceList diskDrives = null;
            CimInstanceList diskExtends = null;

            try
            {
                EnumerateInstancesOpSettings enumInstOpSettings = new EnumerateInstancesOpSettings("CIM_DiskDrive");
                enumInstOpSettings.IncludeClassOrigin = true;
                enumInstOpSettings.IncludeQualifiers = true;
                enumInstOpSettings.LocalOnly = false;
                enumInstOpSettings.DeepInheritance = true; //  it is localonly / non deepninheritance by default
                // This enumeration is used as the drive set only when no controller is given;
                // otherwise it serves only as the lookup table for firmware.
                diskExtends = client.EnumerateInstances(enumInstOpSettings);
                if (attach == null)
                {
                    diskDrives = diskExtends;
                    if (diskDrives == null || diskDrives.Count == 0)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("GetDiskDrives gets no instance from class: CIM_DiskDrive");
                    }
                }
                else
                {
                    // get associators from parent;
                    diskDrives = new CimInstanceList();
                    // Follows CIM_SystemComponent from the controller (GroupComponent) to its
                    // CIM_DiskDrive parts, so only drives attached to this controller are listed.
                    AssociatorsWithInstanceNameOpSettings assoOpSettings = new AssociatorsWithInstanceNameOpSettings(attach.InstanceName);
                    assoOpSettings.AssocClass = new CimName("CIM_SystemComponent");  // GroupComponent
                    assoOpSettings.ResultClass = new CimName("CIM_DiskDrive");       // PartComponent
                    assoOpSettings.Role = "GroupComponent";
                    assoOpSettings.ResultRole = "PartComponent";
                    CimInstancePathList enumDrives = client.Associators(assoOpSettings);
                    if (enumDrives != null && enumDrives.Count > 0)
                    {
                        foreach (CimInstancePath nPath in enumDrives)
                        {
                            diskDrives.Add(nPath.Instance);
                        }
                    }
                    else
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Info("GetDiskDrives gets no Associators for class: CIM_SystemComponent and CIM_DiskDrive");
                    }

                }

                CimInstance diskExtend = null;
                // The SD card drive class is fetched so its value maps can turn OperationalStatus
                // codes into text; the options object is reused below for other drive classes.
                GetClassOpSettings getClassOptions = new GetClassOpSettings("IBM_SDRaidCardDrive");
                getClassOptions.ClassName = "IBM_SDRaidCardDrive";
                getClassOptions.LocalOnly = false;

                CimClass extDiskClass = null;
                // A server without this class throws here; the error is only logged and
                // extDiskClass stays null, so drive processing still goes on.
                try
                {
                    extDiskClass = client.GetClass(getClassOptions);
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetDiskDrives: {ex.StackTrace}");
                }
                client.GetClass(new CimName("CIM_DiskDrive"));
                // The CIM_PhysicalMedia class supplies the MediaType value map for standard
                // drives, whose media type comes from a related media instance.
                CimClass diskMediaClass = client.GetClass(new CimName("CIM_PhysicalMedia"));

                CimClass extDrvClass = null;
                foreach (CimInstance disk in diskDrives)
                {
                    RaidDrivesModel diskDev;
                    CimInstance diskMedia = null;
                    // A CreationClassName that starts with "IBM_" marks a vendor-specific drive
                    // (SD card or M.2 boot device); these are read from their own properties and
                    // skip the CIM_Realizes lookup.
                    bool isExtendDrive = CimUtil.getProperty(disk, "CreationClassName", "").StartsWith("IBM_");

                    if (isExtendDrive == false)
                    {
                        // Only the first CIM_PhysicalMedia found through CIM_Realizes is used;
                        // with none, the media type stays empty and serial and part numbers stay
                        // unset.
                        AssociatorsWithInstanceNameOpSettings diskMediaOpSettings = new AssociatorsWithInstanceNameOpSettings(disk.InstanceName);
                        diskMediaOpSettings.AssocClass = new CimName("CIM_Realizes");
                        diskMediaOpSettings.ResultClass = new CimName("CIM_PhysicalMedia");
                        diskMediaOpSettings.Role = "Dependent";
                        diskMediaOpSettings.ResultRole = "Antecedent";
                        CimInstancePathList mediaPaths = client.Associators(diskMediaOpSettings);
                        if (mediaPaths != null && mediaPaths.Count > 0)
                        {
                            diskMedia = mediaPaths[0].Instance;
                        }
                    }

                    string diskMediaType = "";
                    if (isExtendDrive == true)
                    {
                        // SD/M.2 boot device
                        string classname = CimUtil.getProperty(disk, "CreationClassName");

                        //lookat which class provider
                        getClassOptions.ClassName = new CimName(classname);
                        extDrvClass = client.GetClass(getClassOptions);

                        // A missing MediaType is read as "0" and mapped like any other code.
                        string mediaTypeValue = CimUtil.getProperty(disk, "MediaType", "0");
                        diskMediaType = CimUtil.getValueFromMapValue("MediaType", mediaTypeValue, extDrvClass);
                    }
                    else if (diskMedia != null)
                    {
                        // 17,8/30 ,USWG will add more media type for NVMe, 
                        // but still can not explain why diskMedia will be Unknown,default
                        // for 24S 2.5" with USWG R0.50 @8/30
                        string mediaTypeValue = CimUtil.getProperty(diskMedia, "MediaType", "0");
                        diskMediaType = CimUtil.getValueFromMapValue("MediaType", mediaTypeValue, diskMediaClass);
                    }

                    // With a null filter every drive passes; otherwise, for example, a filter of
                    // "SSD" keeps a drive only if its mapped media type is exactly "SSD".
                    if ((mediaType == null || mediaType.Equals(diskMediaType)) == true)
                    {
                        // SD card drives are told apart from other vendor drives by the exact
                        // class name IBM_SDRaidCardDrive.
                        bool sdPropSDRaid = CimUtil.getProperty(disk, "CreationClassName", "").Equals("IBM_SDRaidCardDrive");
                        diskDev = new RaidDrivesModel();
                        diskDev.mediaType = diskMediaType;   // get it above with differnt class mapping
                        if (sdPropSDRaid)
                        {
                            // SD
                            diskDev.capacity = Convert.ToUInt64(CimUtil.getProperty(disk, "MaxMediaSize", "0")) * (ulong)1000;
                            diskDev.serialNumber = CimUtil.getProperty(disk, "SerialNumber");
                            diskDev.partNumber = CimUtil.getProperty(disk, "PartNumber");
                            diskDev.bay = Convert.ToUInt32(CimUtil.getProperty(disk, "DriveIndex", "0"));
                            diskDev.healthState = CimUtil.getValueFromMapValue("OperationalStatus", CimUtil.getProperty(disk, "OperationalStatus", "0"), extDiskClass);
                            // The SD drive is shown as one block of MaxMediaSize units, so
                            // blockSize times numberOfBlocks gives back the raw MaxMediaSize.
                            diskDev.blockSize = Convert.ToUInt64(CimUtil.getProperty(disk, "MaxMediaSize", "0"));
                            diskDev.numberOfBlocks = 1;

                            // for SD, it does not have Realizes, so here we try to determine the media type
                            // this could be wrong if media type is not correct.
                            diskDev.remainingLife = GetRemainingLife(disk, diskDev);

                            drivesList.Add(diskDev);
                            // SD drives are added here and skip the firmware lookup below, so
                            // their firmware stays unset.
                            continue;
                        }
                        else
                        {
                            // For non-SD drives, block size comes from DefaultBlockSize, and
                            // capacity uses the same ×1000 scaling of MaxMediaSize as SD drives.
                            diskDev.blockSize = Convert.ToUInt64(CimUtil.getProperty(disk, "DefaultBlockSize", "0"));
                            diskDev.capacity = Convert.ToUInt64(CimUtil.getProperty(disk, "MaxMediaSize", "0")) * (ulong)1000;
                            if (isExtendDrive)
                            {
                                // M.2
                                diskDev.name = CimUtil.getProperty(disk, "DeviceID");
                                diskDev.description = CimUtil.getProperty(disk, "ElementName");
                                diskDev.uuid = CimUtil.getProperty(disk, "UUID");

                                diskDev.serialNumber = CimUtil.getProperty(disk, "SerialNumber");
                                diskDev.FRU = CimUtil.getProperty(disk, "FRUNumber");
                                diskDev.partNumber = CimUtil.getProperty(disk, "PartNumber");
                                diskDev.numberOfBlocks = Convert.ToUInt64(CimUtil.getProperty(disk, "NumberOfBlocks", "0"));
                                // For M.2 drives the bay is read from SlotNumber; a missing value
                                // becomes bay 0.
                                diskDev.bay = Convert.ToUInt32(CimUtil.getProperty(disk, "SlotNumber", "0"));
                                diskDev.interfaceType = CimUtil.getValueFromMapValue("InterfaceType", CimUtil.getProperty(disk, "InterfaceType"), extDrvClass);

                                // The raw DiskState code "10" is shown as "JBOD" directly rather
                                // than through the class value map.
                                if (CimUtil.getProperty(disk, "DiskState") == "10")
                                {
                                    diskDev.diskState = "JBOD";
                                }
                                else
                                {
                                    diskDev.diskState = CimUtil.getValueFromMapValue("DiskState", CimUtil.getProperty(disk, "DiskState"), extDrvClass);
                                }

                                // A failure to map PowerState is ignored and leaves powerState
                                // unset, so one bad code does not drop the drive.
                                try
                                {
                                    // USWG will add new dispmap,need to patch it as default value
                                    // current WEC5.5 and USWG R0.4x have issue on this mismatch,here is also the patch
                                    diskDev.powerState = CimUtil.getValueFromMapValue("PowerState", CimUtil.getProperty(disk, "PowerState"), extDrvClass);
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                // Standard drives use the Name property as their name, and that
                                // name is what pool membership and the firmware lookup compare
                                // against.
                                diskDev.name = CimUtil.getProperty(disk, "Name");
                                diskDev.description = CimUtil.getProperty(disk, "Description");
                                if (diskMedia != null)
                                {
                                    diskDev.serialNumber = CimUtil.getProperty(diskMedia, "SerialNumber");
                                    diskDev.partNumber = CimUtil.getProperty(diskMedia, "PartNumber");
                                }
                            }
                        }


                        // Looks up the CIM_DiskDrive instance whose DeviceID equals the drive's
                        // name, and takes only the first firmware identity found for it; with no
                        // match, firmware stays null.
                        if (diskExtends != null && diskExtends.Count > 0)
                        {
                            diskExtend = diskExtends.FirstOrDefault(diskInt => CimUtil.getProperty(diskInt, "DeviceID") == diskDev.name);
                            if (diskExtend != null)
                            {
                                List<FirmwareModel> firmwares = GetSoftwareIdentities(client, diskExtend);
                                diskDev.firmware = (firmwares.Count > 0 ? firmwares[0] : null);
                            }
                        }

                        // Remaining life is worked out after mediaType is set, because
                        // GetRemainingLife uses the media type to choose its fallback codes.
                        diskDev.remainingLife = GetRemainingLife(disk, diskDev);
                        drivesList.Add(diskDev);

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and drives already added are still
                // returned.
                LoggerWacPlugin.GetSingleton().Logger.Info("Get Disk Drives failed. " + ex.Message);
            }
            return drivesList;
        }

        /// <summary>
        /// Follows CIM_ElementSoftwareIdentity from the given element to its CIM_SoftwareIdentity
        /// instances and turns each into a FirmwareModel through Firmware.GetFirmware. Any
        /// exception ends the walk and returns the identities read so far, which may be none.
        /// </summary>
        private static List<FirmwareModel> GetSoftwareIdentities(WbemClient client, CimInstance inst)
        {
            List<FirmwareModel> firList = new List<FirmwareModel>();
            FirmwareModel firObj;
            try
            {
                AssociatorsWithInstanceNameOpSettings assoOptions = new AssociatorsWithInstanceNameOpSettings(inst.InstanceName);
                assoOptions.AssocClass = new CimName("CIM_ElementSoftwareIdentity");
                assoOptions.ResultClass = new CimName("CIM_SoftwareIdentity");
                assoOptions.Role = "Dependent";
                assoOptions.ResultRole = "Antecedent";
                CimInstancePathList softwares = client.Associators(assoOptions);
                foreach (CimInstancePath softwarePath in softwares)
                {
                    firObj = Firmware.GetFirmware(softwarePath.Instance);
                    // Entries that come back without a type are labelled "Firmware" so every item
                    // in the list has a type.
                    if (firObj.type == null)
                    {
                        firObj.type = "Firmware";
                    }
                    firList.Add(firObj);
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info("Exception at GetSoftwareIndentities: " + ex.StackTrace);
            }
            return firList;
        }

        /// <summary>
        /// Builds the pool models for one controller. SD RAID controllers (class
        /// IBM_SDRaidController) take their pools from an enumeration of IBM_SDRaidStoragePool;
        /// other controllers follow CIM_HostedStoragePool. For each pool it reads the sizes and
        /// RAID level, then its volumes and its member drives, taking the drives from the Disks
        /// list. An exception drops the pool being built and all later pools.
        /// </summary>
        private static List<StoragePoolsModel> GetStoragePools(WbemClient client, CimInstance inst, List<RaidDrivesModel> Disks)
        {
            List<StoragePoolsModel> StoragePoolsModelList = new List<StoragePoolsModel>();

            try
            {
                bool sdCreationClass = CimUtil.getProperty(inst, "CreationClassName", "").Equals("IBM_SDRaidController");
                CimInstanceList pools = null;
                GetClassOpSettings settings_v = new GetClassOpSettings("");
                settings_v.ClassName = "IBM_StorageVolume";
                settings_v.LocalOnly = false;
                CimClass volumeClass = client.GetClass(settings_v);

                if (!sdCreationClass)
                {

                    // Pool instances and pool names are both fetched through the same association,
                    // so each instance can be given its proper instance name before it is used as
                    // the start of further associator calls.
                    AssociatorsWithInstanceNameOpSettings assoOptions = new AssociatorsWithInstanceNameOpSettings(inst.InstanceName);
                    assoOptions.AssocClass = new CimName("CIM_HostedStoragePool");
                    assoOptions.ResultClass = new CimName("IBM_StoragePool");
                    assoOptions.Role = "GroupComponent";
                    assoOptions.ResultRole = "PartComponent";
                    CimInstancePathList enumPools = client.Associators(assoOptions);

                    AssociatorNamesWithInstanceNameOpSettings associOptions = new AssociatorNamesWithInstanceNameOpSettings(inst.InstanceName);
                    associOptions.AssocClass = new CimName("CIM_HostedStoragePool");
                    associOptions.ResultClass = new CimName("IBM_StoragePool");
                    associOptions.Role = "GroupComponent";
                    associOptions.ResultRole = "PartComponent";
                    CimInstanceNamePathList enumPoolsNames = client.AssociatorNames(associOptions);

                    pools = new CimInstanceList();
                    if (enumPools != null)
                    {
                        foreach (CimInstancePath pNpath in enumPools)
                        {
                            CimInstance pInstance = pNpath.Instance;
                            // Matches on the InstanceID key; a pool with no matching name entry is
                            // left out of the result.
                            CimInstanceNamePath name = CimUtil.getInsNameFromKey(enumPoolsNames, "InstanceID", CimUtil.getProperty(pInstance, "InstanceID"));
                            if (name != null)
                            {
                                pInstance.InstanceName = name.InstanceName;
                                pools.Add(pInstance);
                            }
                        }
                    }
                }
                else
                {
                    // This enumerates every SD RAID pool on the system, not only pools linked to
                    // this controller.
                    pools = client.EnumerateInstances("IBM_SDRaidStoragePool");
                }

                foreach (CimInstance storagePool in pools)
                {
                    StoragePoolsModel poolmodel = new StoragePoolsModel();

                    if (sdCreationClass)
                    {
                        // SD pools are named by InstanceID and get no RAID level, which leaves
                        // raidLevel at its default.
                        poolmodel.name = CimUtil.getProperty(storagePool, "InstanceID");
                        poolmodel.totalManagedSpace = Convert.ToUInt64(CimUtil.getProperty(storagePool, "TotalManagedSpace", "0"));
                        poolmodel.remainingSpace = Convert.ToUInt64(CimUtil.getProperty(storagePool, "RemainingManagedSpace", "0"));
                    }
                    else
                    {
                        // For example, (RAIDLevel, SecondRAIDLevel) = (5, 255) gives 5, (17, 255)
                        // gives 1, (17, 0) gives 10, and (5, 0) gives 50, where the last one joins
                        // the two strings before parsing them.
                        poolmodel.name = CimUtil.getProperty(storagePool, "PoolID");
                        poolmodel.totalManagedSpace = Convert.ToUInt64(CimUtil.getProperty(storagePool, "TotalManagedSpace", "0"));
                        poolmodel.remainingSpace = Convert.ToUInt64(CimUtil.getProperty(storagePool, "RemainingManagedSpace", "0"));

                        // IBM_topolib.cpp, GetProp::getP_DataProtectLevel()
                        //   "255" is the special 2nd level raid because the firmware does not support it as yet
                        //    RAIDLevel == 17 is the special 1st level raid
                        //  1720 firmware can support this (RAIDLevel, SecondRAIDLevel):(1,5),(10,50) cases
                        if (Convert.ToInt32(CimUtil.getProperty(storagePool, "SecondRAIDLevel", "0")) == DEFAULT_RAID)
                        {
                            if (Convert.ToInt32(CimUtil.getProperty(storagePool, "RAIDLevel", "0")) == SPECIAL_RAID)
                            {
                                poolmodel.raidLevel = 1;
                            }
                            else
                            {
                                poolmodel.raidLevel = Convert.ToUInt32(CimUtil.getProperty(storagePool, "RAIDLevel", "0"));
                            }
                        }
                        else if (Convert.ToInt32(CimUtil.getProperty(storagePool, "RAIDLevel", "0")) == SPECIAL_RAID)
                        {
                            poolmodel.raidLevel = 10;
                        }
                        else
                        {
                            // The two values are joined as text, not added: "1" and "0" give "10",
                            // and a missing RAIDLevel with SecondRAIDLevel "0" gives 0.
                            poolmodel.raidLevel = Convert.ToUInt32(CimUtil.getProperty(storagePool, "RAIDLevel", "") + CimUtil.getProperty(storagePool, "SecondRAIDLevel", "0"));
                        }
                    }

                    // Volumes are found by following CIM_AllocatedFromStoragePool from the pool
                    // (Antecedent) to its IBM_StorageVolume instances.
                    AssociatorsWithInstanceNameOpSettings volumeOpSettings = new AssociatorsWithInstanceNameOpSettings(storagePool.InstanceName);
                    volumeOpSettings.AssocClass = new CimName("CIM_AllocatedFromStoragePool");
                    volumeOpSettings.ResultClass = new CimName("IBM_StorageVolume");
                    volumeOpSettings.Role = "Antecedent";
                    volumeOpSettings.ResultRole = "Dependent";
                    CimInstancePathList volumes = client.Associators(volumeOpSettings);

                    List<StorageVolumeModel> desVolumeList = new List<StorageVolumeModel>();
                    foreach (CimInstancePath volume in volumes)
                    {
                        CimInstance vol = volume.Instance;
                        StorageVolumeModel volumeModel = new StorageVolumeModel();
                        // SD RAID volumes are named by Name and have no bootable flag; other
                        // volumes use VolumeName and report Bootable.
                        if (CimUtil.getProperty(vol, "CreationClassName", "").Equals("IBM_SDRaidStorageVolume"))
                        {
                            volumeModel.name = CimUtil.getProperty(vol, "Name", "");
                        }
                        else
                        {
                            volumeModel.name = CimUtil.getProperty(vol, "VolumeName", "");
                            try
                            {
                                // A Bootable value that cannot be parsed as a boolean leaves
                                // bootable null instead of failing the whole pool.
                                volumeModel.bootable = Convert.ToBoolean(CimUtil.getProperty(vol, "Bootable"));
                            }
                            catch
                            {
                                volumeModel.bootable = null;
                            }
                        }
                        desVolumeList.Add(volumeModel);
                    }
                    poolmodel.storageVolumes = desVolumeList;

                    {
                        List<RaidDrivesModel> diskDevList = new List<RaidDrivesModel>();
                        {
                            AssociatorsWithInstanceNameOpSettings diskOpSettings = new AssociatorsWithInstanceNameOpSettings(storagePool.InstanceName);
                            diskOpSettings.AssocClass = new CimName("CIM_ConcreteComponent");

                            // Pool members are found through CIM_ConcreteComponent; for SD pools
                            // no roles are set, so the association is followed in either
                            // direction.
                            diskOpSettings.ResultClass = new CimName("IBM_DiskDrive");
                            if (!sdCreationClass)
                            {
                                diskOpSettings.Role = "GroupComponent";
                                diskOpSettings.ResultRole = "PartComponent";
                            }
                            else
                            {
                                diskOpSettings.Role = null;
                                diskOpSettings.ResultRole = null;
                            }

                            CimInstancePathList poolpaths = client.Associators(diskOpSettings);

                            // Each member's DeviceID is compared with the names of the
                            // controller's drive models, and the first match is added, so the pool
                            // refers to the same objects as the controller's drive list. Members
                            // with no match are skipped.
                            foreach (CimInstancePath storPath in poolpaths)
                            {
                                string deviceID = CimUtil.getProperty(storPath.Instance, "DeviceID");
                                foreach (var d in Disks)
                                {
                                    if (d.name == deviceID)
                                    {
                                        diskDevList.Add(d);
                                        break;
                                    }
                                }
                            }
                            poolmodel.diskDrives = diskDevList;
                            // The pool is added only after its drives are resolved, so an
                            // exception in this block leaves it out of the result.
                            StoragePoolsModelList.Add(poolmodel);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetPoolModel: {ex.StackTrace}");
            }

            return StoragePoolsModelList;
        }

        /// <summary>
        /// Returns the RemainingLife percentage (0 to 100) of a drive, or a negative code. -1 means
        /// there is no instance, or the value is missing and no media type is known. -2 means an
        /// SSD whose value is missing or out of range. -3 means a non-SSD drive with a missing or
        /// out-of-range value. A value outside 0 to 100 on a drive with no media type is returned
        /// as it is; for example, 150 stays 150.
        /// </summary>
        private static int GetRemainingLife(CimInstance inst, RaidDrivesModel disk)
        {
            int result = -1;

            if (inst == null)
            {
                return result;
            }
            try
            {
                // A missing property reads as "-1"; text that cannot be parsed is ignored and
                // result stays -1.
                result = Convert.ToInt32(CimUtil.getProperty(inst, CIM_PROP_REMAINING_LIFE, "-1"));
            }
            catch
            {
            }

            if (result < 0 || result > 100)
            {
                // not valid case, could mark as not present
                if (disk != null && !string.IsNullOrEmpty(disk.mediaType))
                {
                    // The media type is compared with "ssd" ignoring case, so "SSD" gives -2 and
                    // "HDD" gives -3.
                    if (!disk.mediaType.Equals("ssd", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Not ssd type, mark as N/A
                        return -3;
                    }

                    // ssd with unknown remaining life
                    return -2;
                }

            }

            return result;
        }

        /// <summary>
        /// Wraps all M.2 drives into one RaidSettingsModel named RAID_M2_NAME, and returns an empty
        /// list when there are none. The pool and firmware lists are set after the model is added,
        /// which still works because the list holds the same object; they are always empty.
        /// </summary>
        public static List<RaidSettingsModel> GetM2RaidConfigurations(WbemClient client)
        {
            List<RaidSettingsModel> raidobjList = new List<RaidSettingsModel>();
            RaidSettingsModel m2Model = new RaidSettingsModel();

            try
            {
                List<RaidDrivesModel> M2DiskDrives = GetM2DiskDrives(client);
                if (M2DiskDrives != null && M2DiskDrives.Count > 0)
                {
                    m2Model.name = RAID_M2_NAME;
                    m2Model.diskDrives = M2DiskDrives;
                    raidobjList.Add(m2Model);
                }

                //According to USWG, for the 17.x/Smith models, it does not support M.2 raid.
                m2Model.storagePools = new List<StoragePoolsModel>();
                m2Model.firmware = new List<FirmwareModel>();
            }

            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetM2RaidConfigurations: {ex.StackTrace}");
            }

            LoggerWacPlugin.GetSingleton().Logger.Info("end getting M2 raid configurations information.");
            return raidobjList;
        }

        /// <summary>
        /// Reads every IBM_MDiskDrive instance into drive models. If the class cannot be fetched,
        /// the method returns an empty list at once, so servers without M.2 support give no M.2
        /// entry. Other exceptions stop the walk and return the drives read so far.
        /// </summary>
        private static List<RaidDrivesModel> GetM2DiskDrives(WbemClient client)
        {
            List<RaidDrivesModel> drives = new List<RaidDrivesModel>();

            try
            {
                CimClass m2ClassInfo = null;
                try
                {
                    m2ClassInfo = client.GetClass(new CimName("IBM_MDiskDrive"));
                }
                catch (Exception ex)
                {
                    LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at IBM_MDiskDrive: {ex.StackTrace}");
                    return drives;
                }

                // The class is fetched again with LocalOnly=false so the MediaType value map can
                // be used for mapping.
                CimInstanceList M2DiskDrives = client.EnumerateInstances("IBM_MDiskDrive");
                GetClassOpSettings getClassOptions = new GetClassOpSettings("IBM_MDiskDrive");
                getClassOptions.ClassName = "IBM_MDiskDrive";
                getClassOptions.LocalOnly = false;
                m2ClassInfo = client.GetClass(getClassOptions);
                foreach (CimInstance m2 in M2DiskDrives)
                {
                    RaidDrivesModel diskDev = new RaidDrivesModel();
                    diskDev.description = CimUtil.getProperty(m2, "ElementName");
                    var mediaTypeValue = CimUtil.getProperty(m2, "MediaType", "0");
                    diskDev.mediaType = CimUtil.getValueFromMapValue("MediaType", mediaTypeValue, m2ClassInfo);
                    diskDev.name = CimUtil.getProperty(m2, "DeviceID");
                    diskDev.uuid = CimUtil.getProperty(m2, "UUID");
                    diskDev.manufacturer = CimUtil.getProperty(m2, "Manufacturer");
                    diskDev.serialNumber = CimUtil.getProperty(m2, "SerialNumber");
                    diskDev.partNumber = CimUtil.getProperty(m2, "PartNumber");
                    diskDev.FRU = CimUtil.getProperty(m2, "FRUNumber");

                    try
                    {
                        // A missing or unparsable BayNumber leaves bay null rather than 0.
                        diskDev.bay = Convert.ToUInt32(CimUtil.getProperty(m2, "BayNumber"));
                    }
                    catch
                    {
                        diskDev.bay =null;
                    }

                    // DO not remove this convert in case ulong overflow
                    // this works to support ulong
                    try
                    {
                        // Capacity is MaxMediaSize × 1000. Block size is the capacity in whole
                        // millions times 2^30, so MaxMediaSize 480000 gives a capacity of
                        // 480000000 and a block size of 480 × 1073741824 = 515396075520, with one
                        // block. Integer division drops remainders below one million.
                        var capa = Convert.ToUInt64(CimUtil.getProperty(m2, "MaxMediaSize")) * (ulong)1000;
                        diskDev.capacity = capa;
                        diskDev.blockSize = (capa / (ulong)(1000 * 1000) * (ulong)(1024 * 1024 * 1024));
                        diskDev.numberOfBlocks = 1;
                    }
                    catch
                    {
                        // If the conversion fails, blockSize becomes null, and capacity and
                        // numberOfBlocks stay unset.
                        diskDev.blockSize = null;
                    }

                    diskDev.diskState = M2_DISK_STATE;
                    // InterfaceType is copied as the raw property text and is not mapped through
                    // the class value map.
                    diskDev.interfaceType = CimUtil.getProperty(m2, "InterfaceType");
                    // Called after mediaType is set, so an out-of-range value gets the SSD or
                    // non-SSD code.
                    diskDev.remainingLife = GetRemainingLife(m2, diskDev);

                    drives.Add(diskDev);
                }

            }

            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Info($"Exception at GetM2DiskDrives: {ex.StackTrace}");
            }

            return drives;
        }
    }
}
