/*
 * Two plain classes, Product and Solution, both with the same id-and-name shape and no behaviour.
 */
namespace DOTNET_projecty_api_2.Models.Markets
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Solution
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
