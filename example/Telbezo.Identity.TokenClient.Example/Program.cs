using System;
using System.Linq;
using System.Threading.Tasks;
using Telbezo.Identity.TokenClient;
using Telbezo.Identity.TokenClient.U2F;

namespace Telbezo.Identity.TokenClient.Example
{
    /// <summary>
    /// Signs in through TokenClient from the console:
    /// AUTHORITY CLIENT USER PASSWORD [TENANT] [CLIENT_SECRET]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: AUTHORITY CLIENT USER PASSWORD [TENANT] [CLIENT_SECRET]");
                return 2;
            }

            using var client = new TokenClient(new TokenClientConfiguration
            {
                IdSrvUrl = args[0],
                ClientId = args[1],
                ClientSecret = args.ElementAtOrDefault(5),
                RedirectUrl = "telbezo://callback",
                Scope = "openid profile offline_access",
            });
            var result = await client.Login(args[2], args[3], args.ElementAtOrDefault(4) ?? string.Empty);

            if (result is TokenClient2FChallengeResult secondFactor)
            {
                result = await AnswerSecondFactor(client, secondFactor);
            }

            switch (result)
            {
                case TokenClientSucceededResult succeeded:
                    foreach (var value in succeeded.Values) Console.WriteLine($"{value.Key}: {value.Value}");
                    Console.WriteLine($"cookie stored: {succeeded.SetCookie()}");
                    return 0;
                case TokenClientFailedResult failed:
                    Console.WriteLine($"failed: {failed.Reason}");
                    return 1;
                default:
                    Console.WriteLine($"no answer for {result?.GetType().Name}");
                    return 1;
            }
        }

        private static async Task<TokenClientResult> AnswerSecondFactor(TokenClient client, TokenClient2FChallengeResult secondFactor)
        {
            if (secondFactor.Challenges.OfType<OTPChallenge>().FirstOrDefault() is OTPChallenge otp)
            {
                Console.Write("one-time code: ");
                otp.Otp = Console.ReadLine();
                return await client.Login(otp);
            }
            if (secondFactor.Challenges.OfType<U2FChallenge>().FirstOrDefault() is U2FChallenge u2f)
            {
                Console.WriteLine("touch your U2F key");
                foreach (var authChallenge in u2f.GetAuthChallenges())
                {
                    var (rc, response) = new U2fAuthenticate().Authenticate(authChallenge);
                    Console.WriteLine($"key {authChallenge.KeyHandle}: {rc}");
                    if (rc == U2FH_RC.U2FH_OK)
                    {
                        u2f.DeviceResponse = new U2FChallenge.U2FDeviceResponse { ClientData = response.ClientData, KeyHandle = response.KeyHandle, SignatureData = response.SignatureData };
                        return await client.Login(u2f);
                    }
                }
            }
            return secondFactor;
        }
    }
}
