/*
 * Holds an address unit string and X, Y strings; reading the unit drops braces and adds a space
 * after each comma.
 */
namespace draroTec.Services.Search
{
    public class AddressObject
    {
        private string _jednostka = string.Empty;
        public string Jednostka
        {
            get =>_jednostka.Replace("{", "").Replace("}", "").Replace(",", ", ");
            set => _jednostka = value;
        }
        public string X { get; set; }
        public string Y { get; set; }
    }
}
