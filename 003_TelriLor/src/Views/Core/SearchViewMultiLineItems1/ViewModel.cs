/*
 * Provides a view model whose Items collection is filled at construction with twenty DataItem
 * entries.
 */
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace TelriLor.Views.Core.SearchViewMultiLineItems1
{
    public class ViewModel
    {
        public ObservableCollection<DataItem> Items
        {
            get;
            set;
        }

        public ViewModel()
        {
            Items = GenerateData(20);
        }

        private ObservableCollection<DataItem> GenerateData(int itemsCount)
        {
            var data = new ObservableCollection<DataItem>();
            // The loop counts from 1 to itemsCount inclusive, so the labels run "Data Item 1"
            // through "Data Item 20".
            for (int i = 1; i <= itemsCount; i++)
            {
                data.Add(new DataItem("Data Item " + i));
            }
            return data;
        }
    }
}
