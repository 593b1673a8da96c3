/*
 * Lists three tiered pricing kinds; None is 0, the default value of any unset field of this type.
 */
namespace Service.Configuration.Enums
{
    public enum tieredPricingTypes
    {
        None,
        Fee,
        Discount,
    }
}
