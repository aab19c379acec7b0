namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Key and value pair for a metadata record. Name can be set but not read back.
    /// </summary>
    public class Metadata
    {
        private string _name;

        public string Name 
        { 
            set => _name = value; 
        }

        public string Value { get; set; }

        public Metadata() { }
    }
}
