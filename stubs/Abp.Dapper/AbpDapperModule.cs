// Stand-in for the Abp.Dapper package, which the package registry does not serve: registers the
// repository below for every entity.
using Abp.Dapper.Repositories;
using Abp.Modules;
using Castle.MicroKernel.Registration;

namespace Abp.Dapper
{
    public class AbpDapperModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.IocContainer.Register(
                Component.For(typeof(IDapperRepository<,>)).ImplementedBy(typeof(DapperRepository<,>)).LifestyleTransient());
        }
    }
}
