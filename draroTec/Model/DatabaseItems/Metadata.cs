namespace draroTec.Model.DatabaseItems
{
    /// <summary>
    /// Key and value pair for a metadata record.
    /// </summary>
    public class Metadata
    {
        private string _name;

        public string Name 
        { 
            get => _name;
            set => _name = value; 
        }

        public string Value { get; set; }

        public Metadata() { }
    }
}
