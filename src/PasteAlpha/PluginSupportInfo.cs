using PaintDotNet;
using System;
using System.Reflection;

namespace PasteAlphaEffect
{
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get
            {
                return ((AssemblyCopyrightAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyCopyrightAttribute))).Copyright;
            }
        }

        public string Copyright
        {
            get
            {
                return ((AssemblyDescriptionAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyDescriptionAttribute))).Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return ((AssemblyProductAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyProductAttribute))).Product;
            }
        }

        public Version Version
        {
            get
            {
                // Taken from the assembly's identity, so it follows the build's assembly version.
                return GetType().Assembly.GetName().Version;
            }
        }

        public Uri WebsiteUri
        {
            get
            {
                return new Uri("https://plugins.example/pdn");
            }
        }
    }
}
