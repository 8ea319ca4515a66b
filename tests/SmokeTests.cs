using Xunit;
namespace IxbeTix.BoothLibraryUnity.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Catalog()
        {
            var kit = new Kit();
            kit.Catalog(new Product(101, "Zeta hair") { shop = "zshop", tags = new[] { "hair" } }, new Product(102, "Alpha dress") { parent = "3D", sub = "Clothes", lists = new[] { "Fav" } });
            string shown = kit.Run("menu Window/IxbeTix/Asset Notebook", "show");
            System.IO.File.WriteAllText("/tmp/show.txt", shown + "\n----\n" + kit.Run("click catalog-product-102", "show"));
        }
    }
}
