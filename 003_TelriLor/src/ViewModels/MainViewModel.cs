/*
 * Plain subclass of PolarisViewModel that adds no members of its own.
 */
namespace TelriLor
{
    public class MainViewModel : PolarisViewModel
    {
        public MainViewModel()
        {
        }
    }
}
