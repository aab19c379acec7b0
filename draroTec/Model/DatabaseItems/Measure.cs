/*
 * Measure is an empty database item with no fields or properties.
 */
namespace draroTec.Model.DatabaseItems
{
    public class Measure
    {
        public Measure() 
        {
            
        }
    }
}
