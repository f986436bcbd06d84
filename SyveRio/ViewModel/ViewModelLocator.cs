extern alias MvvmLightLibs;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using MvvmLightLibs::GalaSoft.MvvmLight.Ioc;

namespace SyveRio.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.mvvmlight.net/doc/viewmodellocator.cshtml
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Must run before any ServiceLocator lookup, or resolution through it has no provider.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();

        }


        public MainViewModel SyveRio_VM
        {
            get
            {
                // SimpleIoc returns the same cached MainViewModel on every call, so all bindings
                // share one instance.
                return SimpleIoc.Default.GetInstance<MainViewModel>();
            }
        }
    }
}
