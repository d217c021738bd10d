/*
 * A container control with no logic beyond loading its XAML.
 */
namespace Daldelia.WPF
{
    using System.Windows.Controls;


    public partial class Snowflakes : UserControl
    {
        public Snowflakes()
        {
            InitializeComponent();
        }
    }
}
