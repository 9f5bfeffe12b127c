/*
 * Window whose data context is a list of 100 generated labels, "Item #0" through "Item #99".
 */
namespace JalteNix.Windows
{
    using System.Collections.Generic;

    /// <summary>
    /// Interaction logic for TestWindow.xaml
    /// </summary>
    public partial class TestWindow
    {
        public TestWindow()
        {
            this.InitializeComponent();

            this.DataContext = this.GetData();
        }

        public List<string> GetData()
        {
            var result = new List<string>();

            for (int i = 0; i < 100; i++)
            {
                result.Add("Item #" + i);
            }

            return result;
        }
    }
}
