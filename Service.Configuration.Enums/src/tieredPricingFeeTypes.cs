/*
 * Defines two fee kinds, Percentage and Fixed, numbered 0 and 1 by default.
 */
namespace Service.Configuration.Enums
{
    public enum tieredPricingFeeTypes
    {
        Percentage,
        Fixed
    }
}
