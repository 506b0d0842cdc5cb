/*
 * A hosted service that owns a cryptographic random generator. The generator is created in
 * StartAsync and disposed in StopAsync, so CreateClientSecret works only between the two.
 */
using System.Security.Cryptography;

namespace DorviLia.FC.ServiceProviderAPI.Helpers
{
    public class RandomNumberGeneratorService : IHostedService
    {
        private RandomNumberGenerator _cryptoRandomDataGenerator;

        public string CreateClientSecret()
        {
            // 512 random bytes encode to 684 Base64 characters, since 171 groups of three bytes
            // give four characters each.
            var tokenData = new byte[512];
            _cryptoRandomDataGenerator.GetBytes(tokenData);
            var result = Convert.ToBase64String(tokenData);

            return result;
        }

        public Task StartAsync(CancellationToken token)
        {
            _cryptoRandomDataGenerator = RandomNumberGenerator.Create();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken token)
        {
            _cryptoRandomDataGenerator.Dispose();

            return Task.CompletedTask;
        }
    }
}
