/*
 * Reboots a device over GNP by entering and then ending configuration mode on its channel.
 * Entering is a read that must return true, and its failures are translated into SDK exceptions by
 * kind. Ending is sent in a way that lets a missing reply still count as success.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GNP.Commands;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Maintenance;

public class DeviceRebooter : IDeviceRebooter
{
    public async Task Reboot(IDevice device)
    {
        var gnpChannel = device.GetGnpChannel();

        await EnterConfigMode(gnpChannel);
        await EndConfigMode(gnpChannel);
    }

    private async Task EnterConfigMode(IGnpChannel gnpChannel)
    {
        try
        {
            // Only the first reply is used; a false reply means the device declined.
            var enterRes = await gnpChannel.Read(GnpCommands.GnpEnterConfigMode).FirstAsync();

            if (!enterRes)
                throw DenyRebootException;
        }
        catch (UnsupportedRequestException)
        {
            throw new FeatureNotSupportedException("The device does not support programmatic reboot");
        }
        catch (NackException e) when (e.SubCommand == NackSubcommand.AccessDenied)
        {
            throw DenyRebootException;
        }
        catch (GnpException e)
        {
            throw new UnexpectedException("The device could not be rebooted", e);
        }
    }

    private Task<bool> EndConfigMode(IGnpChannel gnpChannel)
    {
        //The DeviceConnector sometimes kills the HID channel before this channel gets a reply
        //The workaround is to fire & forget this command
        return gnpChannel.Write(GnpCommands.GnpEndConfigMode, true).DefaultIfEmpty(true).ToTask();
    }

    /// <summary>
    /// A new instance is created on each access, so every throw gets its own exception object.
    /// </summary>
    private static DeviceStateException DenyRebootException =>
        new("The device refused to reboot. It may be in a call.");
}

[Serializable]
public class DeviceStateException : FenlarioException
{
    internal DeviceStateException(string message)
        : base(message, ErrorType.SdkUsageError)
    {
    }
}
