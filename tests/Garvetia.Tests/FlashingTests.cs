/*
 * Checks the flashing catalogue and the filter that picks one product from it. The catalogue tests
 * tie its data to the settings defaults, the family types and the colour marks. The filter tests
 * set some of FlashingType, HeightMm, HeightIsCustom, TopAngleDeg, ColorName and
 * MaterialThicknessMm, then read Matches, ResolveProduct, CustomHeightRange and the Available
 * option lists. The expected values are literal catalogue entries, so a change to the catalogue
 * data alone can fail these tests.
 */
using System.Linq;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    public class FlashingTests
    {
        [Fact]
        public void CatalogueIsLoadedWithOneDefaultThatTheSettingsStartFrom()
        {
            Assert.NotEmpty(FlashingCatalog.Products);
            // Exactly one product may carry IsDefault, and it must be the same object Default
            // returns, not an equal copy, since Assert.Same compares references.
            var flagged = FlashingCatalog.Products.Where(p => p.IsDefault).ToList();

            Assert.Single(flagged);
            Assert.Same(flagged[0], FlashingCatalog.Default);
            Assert.Equal(FlashingCatalog.Default.ProductId, GarvetiaConfig.DefaultParams.DefaultFlashingProductId.Value);
            Assert.Equal(FlashingCatalog.Default.ColorMark, GarvetiaConfig.DefaultParams.DefaultFlashingMaterial.Value);
        }

        [Fact]
        public void EveryCatalogueProductHasAFamilyType()
        {
            // FlashingTypeIdFromProduct maps each product to a type id, and FamilyLibrary.Flashing
            // must know every such id.
            foreach (var product in FlashingCatalog.Products)
                Assert.NotNull(FamilyLibrary.Flashing(FamilyLibrary.FlashingTypeIdFromProduct(product)));
        }

        [Fact]
        public void EveryCatalogueColourHasAMaterialMarkExceptCustom()
        {
            // The colour name "custom colour" and a null ColorMark must go together: every other
            // colour needs a mark, and that one must have none.
            foreach (var product in FlashingCatalog.Products)
                Assert.Equal(product.ColorName == "custom colour", product.ColorMark == null);
        }

        [Fact]
        public void ProductIsFoundByIdIgnoringCaseAndSpaces()
        {
            var id = FlashingCatalog.Default.ProductId;

            // The id is padded with spaces and lowercased, so FindById has to trim and compare
            // without case to return the default.
            Assert.Same(FlashingCatalog.Default, FlashingCatalog.FindById(" " + id.ToLowerInvariant() + " "));
            Assert.Null(FlashingCatalog.FindById("no-such-product"));
        }

        [Fact]
        public void FilterNarrowsToOneStandardProduct()
        {
            var filter = new FlashingFilter { FlashingType = "B-205", HeightMm = 160, TopAngleDeg = 38, ColorName = "black" };

            var product = filter.ResolveProduct();

            // The four filters together leave exactly one product, and ResolveProduct returns that
            // one.
            Assert.Single(filter.Matches());
            Assert.Equal(("B-205", 160.0, 38.0, "GMA.02", false),
                (product.FlashingType, product.HeightMm.Value, product.TopAngleDeg.Value, product.ColorMark, product.IsCustomizable));
        }

        [Fact]
        public void StandardProductIsPreferredOverTheCustomizableOne()
        {
            // Products without a top angle (the customizable ones) pass any angle filter.
            var filter = new FlashingFilter { FlashingType = "B-290", TopAngleDeg = 22, ColorName = "uncoated aluminium" };

            // A standard and a customizable product both pass here, so ResolveProduct has to
            // choose, and it takes the standard one.
            Assert.Contains(filter.Matches(), p => p.IsCustomizable);
            Assert.False(filter.ResolveProduct().IsCustomizable);
        }

        [Fact]
        public void CustomHeightKeepsOnlyCustomizableProductsWithinTheTypeRange()
        {
            var filter = new FlashingFilter { FlashingType = "B-205", HeightIsCustom = true, HeightMm = 120 };

            // With HeightIsCustom set, 120 mm need not be a catalogue height; only customizable
            // products remain, and the custom height range for B-205 is 10 to 170.
            Assert.All(filter.Matches(), p => Assert.True(p.IsCustomizable));
            Assert.True(filter.ResolveProduct().IsCustomizable);
            Assert.Equal((10.0, 170.0), filter.CustomHeightRange());
        }

        [Fact]
        public void OptionsOfOneFilterIgnoreThatFilter()
        {
            var filter = new FlashingFilter { FlashingType = "B-220", HeightMm = 160 };

            // The height list ignores the chosen height and the type list ignores the chosen type.
            Assert.Equal(new[] { 120.0, 160.0 }, filter.AvailableHeights());
            Assert.Equal(new[] { "B-205", "B-220", "B-236" }, filter.AvailableFlashingTypes());
        }

        [Fact]
        public void ThicknessFilterRemovesTypesNotMadeInThatThickness()
        {
            var filter = new FlashingFilter { MaterialThicknessMm = 1.0 };

            // Only B-290 is made in 1.0 mm, while the thickness list ignores its own filter and
            // still offers both 0.7 and 1.0.
            Assert.Equal(new[] { "B-290" }, filter.AvailableFlashingTypes());
            Assert.Equal(new[] { 0.7, 1.0 }, filter.AvailableMaterialThicknesses());
        }
    }
}
