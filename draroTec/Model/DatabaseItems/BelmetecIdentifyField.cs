/*
 * Field record with two labels and an order, linked to its BelmetecMap through MapId.
 */
namespace draroTec.Model.DatabaseItems
{
    public class BelmetecIdentifyField
    {
        public string FieldName { get; set; }
        public string FieldPl { get; set; }
        public string FieldEn { get; set; }
        public int Order { get; set; }
        public int MapId { get; set; }
    }
}
