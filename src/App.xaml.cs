using System.Text;
using System.Windows;

namespace GarriTra
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // EncodingHelper finds GBK only once a code-pages provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            base.OnStartup(e);
        }
    }
}
