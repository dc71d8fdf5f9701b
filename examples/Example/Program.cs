/*
 * Command-line sample that runs ApiClient from start to end. It needs exactly five arguments and
 * logs in with the first three. It then prints the server's Version and ServerTime, inserts one
 * Kunde built from the last two arguments, and prints Code and Name for each Kunde that a query
 * with a condition-free Filter returns. The exit code is 2 for a wrong argument count, 1 for a
 * failed login and 0 otherwise.
 */
using System;
using System.Threading.Tasks;
using valmetra.Standard.Api.Client;
using valmetra.Standard.Global.API.FilterStructs;
using valmetra.Standard.Global.Entities.Stammdaten;

namespace valmetra.Standard.Api.Client.Example
{
    /// <summary>
    /// Logs in as a user, prints the server status, inserts a Kunde and lists the Kunden.
    /// Usage: Example URL USER PASSWORD KUNDENCODE KUNDENNAME
    /// </summary>
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: Example URL USER PASSWORD KUNDENCODE KUNDENNAME");
                return 2;
            }
            using (var client = new ApiClient(args[0], args[1], args[2], ApiClient.LoginLevel.User, 1))
            {
                if (await client.Login() == null)
                {
                    Console.Error.WriteLine("Login failed.");
                    return 1;
                }
                var status = await client.Status();
                Console.WriteLine($"Server {status.Version}, time {status.ServerTime}");

                // int.Parse throws FormatException when KUNDENCODE is not an integer, so such
                // input ends the program with an exception instead of exit code 2.
                var kunde = new Kunde { Code = int.Parse(args[3]), Name = args[4] };
                Console.WriteLine(await client.KundeInsert(kunde) ? $"Kunde {kunde.Code} inserted." : $"Kunde {kunde.Code} was not inserted.");

                Console.WriteLine("Kunden:");
                foreach (var k in await client.KundeQuery(new Filter()))
                {
                    Console.WriteLine($"  {k.Code} {k.Name}");
                }
            }
            return 0;
        }
    }
}
