namespace TelriLor
{
    public partial class App
    {
        /// <summary>
        /// Loads the MenuDrawer control template: the side menu around the page's content.
        /// </summary>
        class MenuDrawerTemplateLoader
        {
            public object[] parentValues;
            public App root;

            /// <summary>
            /// Called by the ControlTemplate each time it is applied, so every page gets a fresh
            /// drawer from root.
            /// </summary>
            public object LoadDataTemplate()
            {
                return root.LoadMenuDrawerTemplate();
            }
        }
    }
}
