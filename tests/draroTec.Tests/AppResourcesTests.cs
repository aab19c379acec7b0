using System.Globalization;
using draroTec.Model.Search;
using draroTec.Resources.Localization;
using Xunit;

namespace draroTec.Tests
{
    public class AppResourcesTests
    {
        [Fact]
        public void Culture_SwitchesBetweenPolishAndEnglish()
        {
            var saved = AppResources.Culture;
            try
            {
                AppResources.Culture = new CultureInfo("pl-PL");
                var polish = new SearchAddressItemModel { Title = AppResources.ForestDistrict };
                AppResources.Culture = new CultureInfo("en-US");
                var english = new SearchAddressItemModel { Title = AppResources.ForestDistrict };

                Assert.Equal("Obręb leśny", polish.Title);
                Assert.Equal("Forest sub-district", english.Title);
                Assert.Equal(AppResources.Expand + " Forest sub-district", english.ExpandDescription);
            }
            finally
            {
                AppResources.Culture = saved;
            }
        }
    }
}
