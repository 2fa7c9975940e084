/*
 * Holds a category's name, which fills the document category drop-down.
 */
namespace DataLayer
{
    public class Category
    {
        public string Name { get; set; }
    }
}
