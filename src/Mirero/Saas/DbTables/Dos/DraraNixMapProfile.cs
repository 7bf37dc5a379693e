/*
 * Defines AutoMapper maps in both directions between the table-metadata data objects and their
 * entities. Column, foreign-key and relation types map by matching property names.
 */
using AutoMapper;
using Mirero.SaasCore.Share.DraraNixs;

namespace Mirero.Saas.DbTables.Dos
{
    public class DraraNixMapProfile : Profile
    {
        public DraraNixMapProfile()
        {

            CreateMap<DraraNixColumnDo, DraraNixColumnEntity>();
            CreateMap<DraraNixFKeyDo, DraraNixFKeyEntity>();
            CreateMap<DraraNixFKeyRelationDo, DraraNixFKeyRelationEntity>();
            // The three child lists have different names on each side, such as TableColumnEntry
            // and TableColumns, so each is bound explicitly. Each element then goes through the
            // child map declared here.
            CreateMap<DraraNixDo, DraraNixEntity>()
              .ForMember(f => f.TableColumns, ops => ops.MapFrom(m => m.TableColumnEntry))
              .ForMember(f => f.TableFKeys, ops => ops.MapFrom(m => m.TableFKeyEntry))
              .ForMember(f => f.TableFKeyRelations, ops => ops.MapFrom(m => m.FKeyRelationEntry));

            CreateMap<DraraNixEntity, DraraNixDo>()
              .ForMember(f => f.TableColumnEntry, ops => ops.MapFrom(m => m.TableColumns))
              .ForMember(f => f.TableFKeyEntry, ops => ops.MapFrom(m => m.TableFKeys))
              .ForMember(f => f.FKeyRelationEntry, ops => ops.MapFrom(m => m.TableFKeyRelations));
              
            CreateMap<DraraNixColumnEntity, DraraNixColumnDo>();
            CreateMap<DraraNixFKeyEntity, DraraNixFKeyDo>();
            CreateMap<DraraNixFKeyRelationEntity, DraraNixFKeyRelationDo>();
        }
    }
}
