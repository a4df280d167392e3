using System;
using System.Linq;
using Evritra.Server.Honolulu.IBMgmt.Mod;
using Xunit;
using HttpClient = Evritra.Server.Honolulu.Common.Net.HttpClient;

namespace IBMgmt.Tests.Mod
{
    // Set-CpuCore, Test-UefiPowerOnPassword and FirmwareHelper.getFirmwares from their Redfish login on: the BMC prep before it
    // (IPMI temporary account, LAN over USB address) is Windows. The cmdlets log in with RedfishClient as here.
    [Collection("Bmc")]
    public class BiosAndFirmwareTests : IDisposable
    {
        /// <summary>
        /// The one session used by the constructor, the test and Dispose.
        /// </summary>
        private readonly RedfishClient _client = new RedfishClient();

        public BiosAndFirmwareTests()
        {
            _client.Login(BmcFixture.Address, BmcFixture.User, BmcFixture.Password);
        }

        public void Dispose()
        {
            _client.Logoff();
        }

        // The attribute and value come from the processor inventory's core setting, as the cmdlet's callers take them.
        [Fact]
        public void M10_SetCpuCorePutsTheCoreSettingIntoThePendingBiosSettings()
        {
            // The attribute name and the value names come from the first processor's coreSetting
            // entry.
            var setting = _client.Atom_GetProcessor(null)[0]["coreSetting"];
            string name = (string)setting["attributeName"];
            // Single throws unless exactly one core value has coreNumber 8.
            string value = (string)setting["coreValues"].Single(x => (int)x["coreNumber"] == 8)["valueName"];

            // Success is reported as an empty string, not as a flag.
            Assert.Equal(string.Empty, _client.SetCpuCore(name, value));
            var pending = _client.Connection.DoJsonRequest(HttpClient.GET, "/redfish/v1/Systems/1/Bios/Pending").JsonBody;
            // The pending BIOS settings are read back through the logged-in connection, showing
            // the chosen value name was written as "8".
            Assert.Equal("8", (string)pending["Attributes"]["Processors_CoresinCPUPackage"]);

            // A refused attribute is returned as the HTTP status and the BMC's message, not
            // thrown.
            Assert.Equal("http return code: 400, error message: The property Processors_Cores is not in the list of valid properties for the resource.",
                _client.SetCpuCore("Processors_Cores", "8"));
        }

        [Fact]
        public void M11_TestUefiPowerOnPasswordReadsTheBiosOemFlag()
        {
            Assert.False(bool.Parse(_client.TestUefiPowerOnPassword()));
        }

        [Fact]
        public void M15_GetFirmwaresListsTheFirmwareInventoryOrTheSoftwareIdsOnes()
        {
            // An empty filter lists the whole firmware inventory, eight entries including two of
            // the same drive model.
            var all = _client.getFirmwares("");
            Assert.Equal(new[] { "XCC Primary Firmware", "XCC Backup Firmware", "UEFI Firmware", "LXPM Firmware",
                "Intel X710 2x10GbE SFP+ Adapter", "Evritra RAID 930-8i 2GB Flash Adapter", "ST600MM0009", "ST600MM0009" }, all.Select(x => x.name));
            // The first two entries carry the primary image's "Active" status and the backup's
            // "StandbySpare".
            Assert.Equal(new[] { "Active", "StandbySpare" }, all.Take(2).Select(x => x.status));

            // The filter "I40E" matches exactly one device, whose related item is its PCIe slot.
            var nic = _client.getFirmwares("I40E").Single();
            Assert.Equal(new[] { "9.20", "/redfish/v1/Chassis/1/PCIeDevices/slot_1" }, new[] { nic.version, nic.relatedItem.Single() });
            // The date is compared as a UTC calendar date, so the local time zone does not change
            // the result.
            Assert.Equal(new DateTime(2023, 8, 1), nic.date.Value.ToUniversalTime().Date);
        }
    }
}
