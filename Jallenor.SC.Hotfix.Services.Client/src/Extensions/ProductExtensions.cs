using Jallenor.SC.Hotfix.Services.Client.Models.Hotfix;

namespace Jallenor.SC.Hotfix.Services.Client.Extensions
{
    public static class ProductExtensions
    {
        /// <summary>
        /// Formats the product version as a friendly string.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <returns>Formmated version for the product.</returns>
        public static string GetProductFormattedVersion(this SitecoreProduct product)
        {
            // Revision is zero-padded to six digits. For example 8.2, revision 160729, update 3
            // gives "8.2 rev. 160729 (Update-3)".
            string output = $"{product.VersionMajor}.{product.VersionMinor} rev. {product.VersionRevision:000000} ";
            // Update 0 is shown as the initial release instead of "Update-0".
            if (product.VersionUpdate > 0)
                output += $"(Update-{product.VersionUpdate})";
            else
                output += "(Initial Release)";

            return output;
        }
    }
}
