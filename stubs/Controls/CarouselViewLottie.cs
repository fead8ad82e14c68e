// Stand-in for CarouselView.FormsPlugin (CarouselViewControl), PanCardView (event args) and Lottie.Forms (AnimationView).
using System.Collections;
using System.Collections.Generic;
using Telerik.XamarinForms;
using Xamarin.Forms;
using Xamarin.Forms.Host;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation { Horizontal }

    public class PositionSelectedEventArgs : System.EventArgs
    {
        public int NewValue { get; set; }
    }

    // Shows the page of the item at Position, made from ItemTemplate; a change of Position raises PositionSelected.
    public class CarouselViewControl : View, IHostChildren
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl));
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0,
            BindingMode.TwoWay, propertyChanged: (b, o, n) =>
            {
                var c = (CarouselViewControl)b;
                c.PositionSelected?.Invoke(c, new PositionSelectedEventArgs { NewValue = (int)n });
            });

        readonly ItemViews pages;

        public CarouselViewControl() { pages = new ItemViews(this); }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public DataTemplate ItemTemplate { get; set; }
        public CarouselViewOrientation Orientation { get; set; }
        public int InterPageSpacing { get; set; }

        public event System.EventHandler<PositionSelectedEventArgs> PositionSelected;

        public IEnumerable<object> GetHostChildren()
        {
            var items = new List<object>();
            if (ItemsSource != null) foreach (var i in ItemsSource) items.Add(i);
            pages.Prune(items);
            if (Position < 0 || Position >= items.Count) return new object[0];
            return new[] { pages.Get(items[Position], ItemTemplate) };
        }
    }
}

namespace PanCardView.EventArgs
{
    public class ItemSwipedEventArgs : System.EventArgs
    {
        public int Index { get; set; }
    }
}

namespace PanCardView.Processors
{
    // The app imports this namespace without using a type of it.
    public static class NamespacePlaceholder { }
}

namespace Lottie.Forms
{
    // Holds the animation file it plays; there is nothing to draw on the stand-in phone.
    public class AnimationView : View
    {
        public string Animation { get; set; }
        public bool AutoPlay { get; set; }
        public bool Loop { get; set; }
    }
}
