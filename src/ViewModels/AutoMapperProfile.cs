/*
 * Registers AutoMapper maps in one direction each: create and edit models map onto domain
 * entities, and entities map to view models. No reverse maps are declared.
 */
using AutoMapper;
using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.ViewModels
{
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            CreateMap<CustomerCreateModel, Customer>();
            CreateMap<CustomerEditModel, Customer>();
            CreateMap<Customer, CustomerViewModel>();

            CreateMap<ProductCreateModel, Product>();
            CreateMap<ProductEditModel, Product>();
            CreateMap<Product, ProductViewModel>();

            CreateMap<DownloadHistoryCreateModel, DownloadHistory>();
            CreateMap<DownloadHistory, DownloadHistoryViewModel>();
            CreateMap<Download, DownloadViewModel>();
        }
    }
}
