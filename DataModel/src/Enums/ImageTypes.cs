/*
 * Kinds of product image, stored by name in ProductImage.ImageType.
 */
namespace DataModel
{
    public enum ImageTypes
    {
        Thumbnail,
        Full
    }
}
