/*
 * Ten-member enum with camel-case names, implicitly numbered 0 (userAccount) to 9 (businessCase).
 */
namespace Evsalix.RaynetKonektor.Models.Raynet
{
    public enum ApiEntitaRaynet
    {
        userAccount,
        company,
        person,
        product,
        productCategory,
        productLine,
        salesOrder,
        priceList,
        currency,
        businessCase,
    }
}
