/*
 * Tests EWS credentials by building a room-list client with the decrypted password and requesting
 * rooms. Success sets the connection's Connected flag. Any exception is turned into a failed
 * result that carries the message and the exception instead of propagating.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations;

namespace DorviLia.ConfigV2.Helpers;

public class EWSConnectionTestHelper : IEWSConnectionTestHelper
{
    private ILogger<EWSConnectionTestHelper> _logger;

    public EWSConnectionTestHelper(ILogger<EWSConnectionTestHelper> logger)
    {
        _logger = logger;
    }

    public async Task<ConnectionTestResult> TestEwsCredentials(EwsConnection ewsConnection)
    {
        var result = new ConnectionTestResult();
        try
        {
            var api = new MicrosoftEWSRoomListApi(ewsConnection.EwsUsername, EncryptionHelper.tryDecrypt(ewsConnection.EwsPassword), ewsConnection.EwsDomain, ewsConnection.EwsUrl, null);
            
            await api.GetRooms(); // This will throw an exception if the connection is not correct
            // Connected is set on the caller's object only on success; a failure leaves the passed
            // connection's flag as it was.
            ewsConnection.Connected = true;
            result.ConnectionSuccess = true;
        }
        catch (Exception e)
        {
            _logger.JalviviaDebug("Failed to connect to EWS connection. Exception message: " + e.Message);
            result.ConnectionSuccess = false;
            result.ErrorMessage = e.Message;
            result.SimpleErrorMessage = e.Message;
            result.FullException = e;
        }
        return result;
    }
}
