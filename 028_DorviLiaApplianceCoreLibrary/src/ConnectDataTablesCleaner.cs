/*
 * Empties device and certificate data held by the Connect service. Clear does nothing unless at
 * least one Papi credential is stored. Otherwise it creates one API client and, in order, saves an
 * empty device list, deletes each device certificate and then deletes each lobby certificate.
 * Every call is awaited in turn, so an exception from any step stops the steps after it.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;

namespace DorviLia.Appliance.Core.Library
{
    public class ConnectDataTablesCleaner : IConnectDataTablesCleaner
    {
        private IConnectApiClientFactory _connectApiClientFactory;
        private ICredentialsManager _credentialsManager;

        public ConnectDataTablesCleaner(IConnectApiClientFactory connectApiClientFactory,
            ICredentialsManager credentialsManager)
        {
            _connectApiClientFactory = connectApiClientFactory;
            _credentialsManager = credentialsManager;
        }

        public async Task Clear()
        {
            var credentialsExist = _credentialsManager.GetAllPapiCredentials().Any();
            if (!credentialsExist)
            {
                return;
            }

            // The same client is shared by all three steps.
            var connectApiClient = _connectApiClientFactory.Create();

            await ClearDevices(connectApiClient);
            await ClearDeviceCerts(connectApiClient);
            await ClearLobbyCerts(connectApiClient);
        }

        private static async Task ClearDevices(IConnectApiClient connectApiClient)
        {
            // Saving an empty list is how devices are cleared; no per-device delete is sent.
            var connectDevices = new Library.Connect.ConfigApi.Devices.V4.ConnectDevicesSaveRequestV4
            {
                ConnectDevices = new List<Library.Connect.ConfigApi.Devices.V4.ConnectDevice>()
            };

            await connectApiClient.ConfigConnectDevicesSave(connectDevices);
        }

        private static async Task ClearDeviceCerts(IConnectApiClient connectApiClient)
        {
            var response = await connectApiClient.DeviceCertGetAll();
            // Entries whose id is null, empty or whitespace are skipped, and deletes go out one at
            // a time, one request per certificate.
            foreach (var deviceCert in response.Where(deviceCert => !string.IsNullOrWhiteSpace(deviceCert.CertificateId)))
            {
                var request = new Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertDeleteRequestV4
                {
                    CertificateId = deviceCert.CertificateId
                };

                await connectApiClient.DeviceCertDelete(request);
            }
        }

        private static async Task ClearLobbyCerts(IConnectApiClient connectApiClient)
        {
            var response = await connectApiClient.LobbyCertGetAll();
            // Uses the same filtering and one-by-one deletion as for device certificates, keyed by
            // LobbyCertificateId.
            foreach (var lobbyCert in response.Where(lobbyCert => !string.IsNullOrWhiteSpace(lobbyCert.LobbyCertificateId)))
            {
                var request = new Library.Connect.ConfigApi.LobbyCerts.V1.LobbyCertDeleteRequestV1
                {
                    LobbyCertificateId = lobbyCert.LobbyCertificateId
                };

                await connectApiClient.LobbyCertDelete(request);
            }
        }
    }
}
