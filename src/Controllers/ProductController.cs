/*
 * Exposes administrator-only REST endpoints to create, list, page, fetch, search, update and
 * delete products. Most actions follow the same path: check ModelState, normalise and validate
 * input, call IProductService, and map each domain Product to a ProductViewModel with AutoMapper.
 * Service failures come back as a (bool, string[]) pair whose messages are put into ModelState and
 * returned as a 400. Unexpected exceptions are logged and turned into an internal-server-error
 * response by inherited helpers. Deleting a product also deletes its download history, and a
 * failure there does not change the delete's response.
 */
using AutoMapper;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;
using Braritor.DownloadPortal.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System;
using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Web.Controllers
{
    /// <summary>
    /// The role requirement covers every action in this controller, because none of them overrides
    /// it.
    /// </summary>
    [Authorize(Roles = "administrator")]
    [Route( "api/[controller]" )]
    public class ProductController : BaseController
    {
        /// <summary>
        /// These are set once in the constructor and only read afterwards.
        /// </summary>
        private readonly IProductService _productService;
        private readonly IDownloadHistoryService _downloadHistoryService;
        /// <summary>
        /// Only CreateProductAsync uses this validator, and only UpdateProductAsync uses the edit
        /// validator below.
        /// </summary>
        private readonly IValidator<ProductCreateModel> _createValidator;
        private readonly IValidator<ProductEditModel> _editValidator;

        public ProductController( IProductService productService, IDownloadHistoryService downloadHistoryService, IMapper mapper, ILogger<ProductController> logger, IHttpContextAccessor httpAccessor,
            IValidator<ProductCreateModel> createValidator, IValidator<ProductEditModel> editValidator )
        {
            _productService = productService;
            _downloadHistoryService = downloadHistoryService;
            // _mapper and _logger are not declared here, so they are inherited from
            // BaseController.
            _mapper = mapper;
            _logger = logger;
            // Claims are read once at construction. If there is no HttpContext or no "sub" claim,
            // the null-conditional chain leaves the value null instead of throwing.
            _userId = httpAccessor.HttpContext?.User.FindFirst( "sub" )?.Value?.Trim();
            _userName = httpAccessor.HttpContext?.User.FindFirst( "name" )?.Value?.Trim();
            _createValidator = createValidator;
            _editValidator = editValidator;
        }

        /// <summary>
        /// Create product
        /// </summary>
        [HttpPost]
        [ProducesResponseType( typeof( ProductViewModel ), 200 )]
        [ProducesResponseType( 400 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> CreateProductAsync( [FromBody] ProductCreateModel createModel )
        {
            try
            {
                // Binding errors are reported before the null check, so a malformed body returns
                // the ModelState errors rather than the null message.
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                if ( createModel == null )
                {
                    return BadRequest( $"{nameof( createModel )} cannot be null." );
                }

                // Trimming comes before validation, so the validator and the mapper see the same
                // normalised values.
                createModel.Trim();

                ValidationResult validationResult = await _createValidator.ValidateAsync( createModel );
                if ( validationResult.IsValid )
                {
                    // Mapping happens only after validation passes, and the same product instance
                    // is mapped back for the response once the service reports success.
                    var product = _mapper.Map<Product>( createModel );
                    (bool isCreated, string[] message) = await _productService.CreateProductAsync( product ) ;

                    if ( isCreated )
                    {
                        var productViewModel = _mapper.Map<ProductViewModel>( product );
                        return Ok( productViewModel ); // 200
                    }
                    else
                    {
                        // Service messages are joined with commas for the log, so ["a","b"]
                        // becomes "a,b". They are then added to ModelState as the 400 body.
                        LogError( string.Join( ',', message ) );
                        AddError( message );
                    }
                }
                else
                {
                    // Validation failures are copied into ModelState so that the shared BadRequest
                    // below returns them.
                    AddToModelState( validationResult );
                }

                // Both a failed validation and a refused create end here.
                return BadRequest( ModelState ); // 400
            }
            catch ( Exception ex )
            {
                // createModel is interpolated through its ToString, and it may be null if the
                // exception came early.
                LogError( ex, $"{nameof( CreateProductAsync )}({createModel})" );
                return CreateInternalServerError( ex );
            }
        }

        /// <summary>
        /// Get all products
        /// </summary>
        [HttpGet]
        [ProducesResponseType( typeof( List<ProductViewModel> ), 200 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> GetProductsAsync()
        {
            // This passes -1 for both page values to the paged overload, so the unpaged list
            // shares that overload's mapping and error handling.
            return await GetProductsAsync( -1, -1 );
        }

        /// <summary>
        /// Get products by pagination
        /// </summary>
        [HttpGet( "{pageNumber:int}/{pageSize:int}" )]
        [ProducesResponseType( typeof( List<ProductViewModel> ), 200 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> GetProductsAsync( int pageNumber, int pageSize )
        {
            try
            {
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                // Page values reach the service unchecked, so zero or negative numbers are passed
                // as given.
                var products = await _productService.GetProductsAsync( pageNumber, pageSize );

                var productViewModelList = new List<ProductViewModel>();

                // Each product is mapped one at a time. An empty result still returns 200 with an
                // empty list.
                foreach ( var product in products )
                {
                    var productViewModel = _mapper.Map<ProductViewModel>( product );
                    productViewModelList.Add( productViewModel );
                }

                return Ok( productViewModelList ); // 200
            }
            catch ( Exception ex )
            {
                LogError( ex, $"{nameof( GetProductsAsync )}({nameof( pageNumber )} = {pageNumber}, {nameof( pageSize )} = {pageSize})" );
                return CreateInternalServerError( ex );
            }
        }

        /// <summary>
        /// Get a specific product
        /// </summary>
        [HttpGet( "{id}" )]
        [ProducesResponseType( typeof( ProductViewModel ), 200 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 404 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> GetProductAsync( int id )
        {
            try
            {
                // id has no route constraint, so a non-integer segment fails binding and is
                // answered here with a 400.
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                var product = await _productService.GetProductByIdAsync( id );

                if ( product == null )
                {
                    // The 404 body carries the requested id.
                    return NotFound( id ); // 404
                }

                var productViewModel = _mapper.Map<ProductViewModel>( product );

                return Ok( productViewModel );
            }
            catch ( Exception ex )
            {
                LogError( ex, $"{nameof( GetProductAsync )}({nameof( id )} = {id})" );
                return CreateInternalServerError( ex );
            }
        }

        /// <summary>
        /// The literal "search" segment keeps this two-segment route apart from
        /// "{pageNumber:int}/{pageSize:int}", which needs two integers.
        /// </summary>
        [HttpGet( "search/{value}" )]
        [ProducesResponseType( typeof( List<ProductViewModel> ), 200 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> SearchAsync( string value )
        {
            try
            {
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                // A blank search value falls back to the full unpaged product list.
                if ( string.IsNullOrWhiteSpace( value ) )
                {
                    return await GetProductsAsync();
                }

                value = value.Trim();

                // This is a case-insensitive substring match on Code only. For example, "ab"
                // matches "XABY". Both sides are lower-cased for every product tested.
                var whereClause = ( Product p ) => 
                {
                    return p.Code.ToLower().Contains( value.ToLower() );
                };

                // Search is called synchronously with the predicate, so no other product fields
                // take part in the match.
                var products = _productService.Search( whereClause );

                // A null and an empty result both give 200 with an empty list.
                if ( products == null || products.Count == 0 )
                {
                    return Ok( new List<ProductViewModel>() ); // 200
                }


                var productViewModelList = new List<ProductViewModel>();

                foreach ( var product in products )
                {
                    var productViewModel = _mapper.Map<ProductViewModel>( product );
                    productViewModelList.Add( productViewModel );
                }

                return Ok( productViewModelList ); // 200
            }
            catch ( Exception ex )
            {
                LogError( ex, $"{nameof( SearchAsync )}(search string = {value})" );
                return CreateInternalServerError( ex );
            }
        }

        /// <summary>
        /// Update product
        /// </summary>
        [HttpPut( "{id}" )]
        [ProducesResponseType( 204 )]
        [ProducesResponseType( 400 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 404 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> UpdateProductAsync( int id, [FromBody] ProductEditModel editModel )
        {
            try
            {
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                if ( editModel == null )
                {
                    return BadRequest( $"{nameof( editModel )} cannot be null." );
                }

                // The route id must equal the body Id. For example, PUT api/product/5 with Id 7
                // returns 400.
                if ( id != editModel.Id )
                {
                    return BadRequest( "Conflicting product id in parameter and model data." );
                }

                editModel.Trim();
                // Code is upper-cased after trimming and before validation, so " abc " is
                // validated and mapped as "ABC". A null Code stays null.
                editModel.Code = editModel.Code?.ToUpper();

                ValidationResult validationResult = await _editValidator.ValidateAsync( editModel );
                if ( validationResult.IsValid )
                {
                    // The stored product is looked up only after validation passes, so an invalid
                    // body for a missing id returns 400, not 404.
                    var product = _mapper.Map<Product>( editModel );
                    var productInDb = await _productService.GetProductByIdAsync( product.Id );

                    if ( productInDb == null )
                    {
                        return NotFound( id );
                    }

                    (bool isSaved, string[] message) = await _productService.UpdateProductAsync( productInDb, product ) ;

                    // The response is built from the stored instance that was passed to the
                    // service, not from the incoming mapped product.
                    if ( isSaved )
                    {
                        // The log entry records the product code and the whole edit model
                        // serialised as JSON.
                        LogInfo( $"Product with ship code = {product.Code} was updated to {ToJsonString( editModel )}" );
                        var productViewModel = _mapper.Map<ProductViewModel>( productInDb );
                        return Ok( productViewModel ); // 200
                    }
                    else
                    {
                        // Unlike create, a refused update adds the messages to ModelState without
                        // logging them.
                        AddError( message );
                    }
                }
                else
                {
                    AddToModelState( validationResult );
                }

                return BadRequest( ModelState ); // 400
            }
            catch ( Exception ex )
            {
                LogError( ex, $"{nameof( UpdateProductAsync )}({nameof( id )} = {id},{editModel})" );
                return CreateInternalServerError( ex );
            }
        }

        /// <summary>
        /// Delete product
        /// </summary>
        [HttpDelete( "{id}" )]
        [ProducesResponseType( 204 )]
        [ProducesResponseType( 400 )]
        [ProducesResponseType( 403 )]
        [ProducesResponseType( 404 )]
        [ProducesResponseType( 500 )]
        public async Task<IActionResult> DeleteProductAsync( int id )
        {
            try
            {
                if ( !ModelState.IsValid )
                {
                    return BadRequest( ModelState );
                }

                // Zero and negative ids are rejected before any database lookup.
                if ( id <= 0 )
                {
                    return BadRequest( $"Invalid product id ({id})." );
                }

                var product = await _productService.GetProductByIdAsync( id );
                if ( product == null )
                {
                    return NotFound( id );
                }

                (bool isSaved, string[] message ) = await _productService.DeleteProductAsync( product );

                if ( isSaved )
                {
                    // The product is already deleted at this point. This inner try keeps a
                    // history-cleanup failure from turning the completed delete into a 500.
                    try
                    {
                        LogInfo( $"Product with ship code = {product.Code} was deleted" );

                        //
                        // also delete download histories for the product
                        //

                        Log( $"Delete product download history by product code ({product.Code})", await _downloadHistoryService.DeleteProductDownloadHistoryAsync( id ) );
                    }
                    catch( Exception ex )
                    {
                        // Cleanup errors are only logged, and the caller still receives 204.
                        LogError( ex, $"Got exception when delete product (id = {id})'s download history" );
                    }

                    return NoContent();     // 204
                }
                else
                {
                    AddError( message );
                }

                // This is reached only when the service refuses the deletion, with its messages
                // already in ModelState.
                return BadRequest( ModelState ); // 400
            }
            catch ( Exception ex )
            {
                // Failures in the lookup or in the product delete itself end here.
                LogError( ex, $"{nameof( DeleteProductAsync )}({nameof( id )} = {id})" );
                return CreateInternalServerError( ex );
            }
        }
    }
}
