/*
 * Declares a data class with no fields and a constructor that does nothing.
 */
namespace GURU2.Data.DataSources
{
    public class ProductDescriptionBlock
    {
        public ProductDescriptionBlock()
        {

        }
    }
}
