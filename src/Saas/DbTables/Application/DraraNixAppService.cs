/*
 * ABP registers this DraraNix application service as a transient dependency, so each resolve
 * creates a new instance; it holds no state.
 */
using Abp.Domain.Repositories;
using AutoMapper;
using Mirero.Saas.DraraNix;
using Mirero.SaasCore.Share.DraraNixs;
using Saas.DbTables.Management;

namespace Saas.DbTables.Application
{
    public class DraraNixAppService : IDraraNixAppService, Abp.Dependency.ITransientDependency
    {
        public DraraNixAppService()
        {
        }
    }
}
