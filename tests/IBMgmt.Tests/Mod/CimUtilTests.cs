using System;
using Evritra.Server.Honolulu.IBMgmt.Mod.CIM;
using Wbem;
using Xunit;

namespace IBMgmt.Tests.Mod
{
    public class CimUtilTests
    {
        [Fact]
        public void DmtfTimeIsReadAsUtcWithItsOffset()
        {
            Assert.Equal(new DateTime(2014, 4, 21, 12, 25, 44, DateTimeKind.Utc), CimUtil.ParseDmtfTime("20140421122544.000000+000"));
            Assert.Equal(new DateTime(2020, 1, 1, 10, 0, 0, DateTimeKind.Utc), CimUtil.ParseDmtfTime("20200101120000.000000+120"));
            Assert.Equal(new DateTime(2020, 1, 1, 13, 30, 0, DateTimeKind.Utc).AddTicks(5000), CimUtil.ParseDmtfTime("20200101120000.000500-090"));
            Assert.Null(CimUtil.ParseDmtfTime("00000001020304.000000:000"));
            Assert.Null(CimUtil.ParseDmtfTime("2020010112****.******+000"));
            Assert.Null(CimUtil.ParseDmtfTime(null));
        }

        [Fact]
        public void ValuesAreMappedThroughTheValueMapOfTheClassProperty()
        {
            var cls = new CimClass { ClassName = "CIM_Fan" };
            var health = new CimProperty { Name = "HealthState", Type = "uint16" };
            health.Qualifiers.Add(new CimQualifier { Name = "ValueMap", ValueArray = new CimValueList { "0", "5", "10", "11..14", "32768..65535" } });
            health.Qualifiers.Add(new CimQualifier { Name = "Values", ValueArray = new CimValueList { "Unknown", "OK", "Degraded/Warning", "DMTF Reserved", "Vendor Reserved" } });
            var status = new CimProperty { Name = "Status", Type = "uint16" };
            status.Qualifiers.Add(new CimQualifier { Name = "Values", ValueArray = new CimValueList { "Off", "On" } });
            cls.Properties.Add(health);
            cls.Properties.Add(status);

            Assert.Equal("OK", CimUtil.getValueFromMapValue("HealthState", "5", cls));
            Assert.Equal("DMTF Reserved", CimUtil.getValueFromMapValue("healthstate", "12", cls));
            Assert.Equal("Vendor Reserved", CimUtil.getValueFromMapValue("HealthState", "40000", cls));
            Assert.Equal("7", CimUtil.getValueFromMapValue("HealthState", "7", cls));
            Assert.Equal("On", CimUtil.getValueFromMapValue("Status", "1", cls));
            Assert.Equal("3", CimUtil.getValueFromMapValue("Other", "3", cls));
            Assert.Equal("3", CimUtil.getValueFromMapValue("HealthState", "3", null));
        }
    }
}
