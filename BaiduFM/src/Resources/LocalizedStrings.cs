/*
 * Wraps AppResources in instance properties; every LocalizedStrings instance shares one static
 * AppResources object, and About reads its string directly from AppResources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BaiduFM.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace BaiduFM.Resources
{
    public class LocalizedStrings
    {
        public LocalizedStrings()
        {
        }

        /// <summary>
        /// Created once for the type, so every instance returns this same object.
        /// </summary>
        private static AppResources localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return localizedResources; } }

        public string About { get { return AppResources.About; } }
    }
}
