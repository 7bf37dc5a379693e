/*
 * Setup runs in a fixed order: the logging facility is added, the bootstrapper initialized, and
 * then the default connection is set from SAAS_CONNECTION, all before any database call. Create,
 * read-back and print share one unit of work, which is completed only after the print. Main
 * returns 0 then, or 1 with the message on stderr when a step inside the try throws. Reading
 * args[0] and the JSON happens before the try, so its errors escape Main.
 */
using Abp;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Castle.Facilities.Logging;
using Mirero.SaasCore.Share.DraraNixs;
using Saas.DbTables;
using Saas.DbTables.Management;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace DraraNixExample
{
    /// <summary>
    /// Does the host's part: boots DraraNixModule, creates the description read from the JSON file
    /// named by the argument, and prints Get of the new Id.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            using (var bootstrapper = AbpBootstrapper.Create<DraraNixModule>())
            {
                // Added before Initialize, so components built during initialization get the
                // console logger; only Warn and above are printed.
                bootstrapper.IocManager.IocContainer.AddFacility<LoggingFacility>(f => f.LogUsing<ConsoleFactory>().WithLevel(LoggerLevel.Warn));
                bootstrapper.Initialize();
                // A null comes through when SAAS_CONNECTION is unset.
                bootstrapper.IocManager.Resolve<Abp.Configuration.Startup.IAbpStartupConfiguration>().DefaultNameOrConnectionString =
                    Environment.GetEnvironmentVariable("SAAS_CONNECTION");

                var draraNixDo = JsonSerializer.Deserialize<DraraNixDo>(File.ReadAllText(args[0]));
                var managerment = bootstrapper.IocManager.Resolve<IDraraNixManagerment>();
                try
                {
                    using (var uow = bootstrapper.IocManager.Resolve<IUnitOfWorkManager>().Begin())
                    {
                        var created = await managerment.CreateAsync(draraNixDo);
                        // The output comes from Get, using the Id that CreateAsync filled in, not
                        // from the deserialized input.
                        Console.WriteLine(JsonSerializer.Serialize(await managerment.Get(created.Id), new JsonSerializerOptions { WriteIndented = true }));
                        // Reached only when create and print succeeded; a throw skips it, and the
                        // unit of work is disposed uncompleted.
                        await uow.CompleteAsync();
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }
        }
    }
}
