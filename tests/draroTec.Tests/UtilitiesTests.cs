/*
 * Checks two text clean-ups. UtilitiesService.NullToEmptyString turns null and the literal "NULL"
 * into an empty string and leaves other text alone. AddressObject's Jednostka setter drops braces
 * and adds a space after the comma.
 */
using draroTec.Services.Search;
using draroTec.Services.Utilities;
using Xunit;

namespace draroTec.Tests
{
    public class UtilitiesTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("NULL")]
        public void NullToEmptyString_TurnsServerNullsIntoEmpty(string value)
        {
            Assert.Equal(string.Empty, new UtilitiesService().NullToEmptyString(value));
        }

        [Fact]
        public void NullToEmptyString_KeepsOtherValues()
        {
            // "Nullus" begins with "Null" but is returned unchanged, so the whole value must
            // match.
            Assert.Equal("Nullus", new UtilitiesService().NullToEmptyString("Nullus"));
        }

        [Fact]
        public void AddressObject_Jednostka_DropsBracesAndSpacesCommas()
        {
            var address = new AddressObject { Jednostka = "{Warszawa,Mokotów}" };
            Assert.Equal("Warszawa, Mokotów", address.Jednostka);
        }
    }
}
