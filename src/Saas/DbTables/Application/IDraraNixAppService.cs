/*
 * Declares no members; IApplicationService marks implementations for ABP's conventional
 * registration.
 */
using Abp.Application.Services;

namespace Saas.DbTables.Application
{
    public interface IDraraNixAppService : IApplicationService
    {
    }
}
