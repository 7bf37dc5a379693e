/*
 * Registers this assembly's classes by ABP convention and adds its AutoMapper profiles to the
 * mapper configuration. DependsOn makes ABP initialize MireroSaasCoreModule before this module.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Mirero.Saas.DraraNix;
using Saas.SaasCore;
using System.Reflection;

namespace Saas.DbTables
{
    [DependsOn(typeof(MireroSaasCoreModule))]
    public class DraraNixModule : AbpModule
    {
        public override void Initialize()
        {
            var assembly = Assembly.GetExecutingAssembly();
            IocManager.RegisterAssemblyByConvention(assembly);

            Configuration.Modules.AbpAutoMapper().Configurators.Add(cfg =>
            {
                // Scan the assembly for classes which inherit from AutoMapper.Profile
                cfg.AddMaps(assembly);
            });
            // Binds IUpdateRedundantDataServiceHelper to UpdateRedundantDataServiceHelper, whose
            // repositories, unit-of-work manager, mapper and logger are then injected through its
            // constructor.
            IocManager.Register<IUpdateRedundantDataServiceHelper, UpdateRedundantDataServiceHelper>();
        }
    }
}
