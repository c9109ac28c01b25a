using Xamarin.CommunityToolkit.Helpers;

namespace Xamarin.CommunityToolkit.Initializer
{
    /// <summary>
    /// Initialization class that initializes the XCT library
    /// </summary>
    internal sealed class XCTInitCaller
    {
        /// <summary>
        /// Method that runs the XCT initialization method.
        /// </summary>
        public void CallInit()
        {
            // Starts the Community Toolkit at app launch, so this must run before any toolkit
            // feature is used.
            XCT.Init();
        }
    }
}
