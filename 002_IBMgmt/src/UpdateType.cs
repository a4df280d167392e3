/*
 * Names the update flows: WAC, SBE and inbandonecli.
 */
namespace Evritra.Server.Honolulu.IBMgmt.CauPlugin
{
    public enum UpdateTypeEnum { WAC, SBE, inbandonecli };
}
