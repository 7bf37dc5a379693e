/*
 * Adds no setup; DependsOn makes ABP initialize AutoMapper and Dapper first.
 */
using Abp.AutoMapper;
using Abp.Dapper;
using Abp.Modules;

namespace Saas.SaasCore
{
    [DependsOn(typeof(AbpAutoMapperModule), typeof(AbpDapperModule))]
    public class MireroSaasCoreModule : AbpModule
    {
    }
}
