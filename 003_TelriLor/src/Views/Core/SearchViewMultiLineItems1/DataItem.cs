/*
 * A named list item whose ShortTitle always reads its Name, with description and image path set
 * separately.
 */
namespace TelriLor.Views.Core.SearchViewMultiLineItems1
{
    public class DataItem
    {
        public DataItem(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string ShortTitle { get { return Name; } }
        public string LongDescription { get; set; }
        public string ImagePath { get; set; }
    }
}
