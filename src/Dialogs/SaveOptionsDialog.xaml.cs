using System.Windows;
using System.Windows.Controls;

namespace Corkboard.Dialogs
{
    /// <summary>
    /// Asks how a corkboard should be saved: with every image and video
    /// embedded in the file, or with the media kept as separate files beside
    /// it. The Close button cancels.
    /// </summary>
    public partial class SaveOptionsDialog : Window
    {
        /// <summary>True to embed the media in the saved file.</summary>
        public bool EmbedMedia { get; private set; }

        public SaveOptionsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both save choices return true, so EmbedMedia is meaningful only when the result is true.
        /// </summary>
        void Embed_Click(object sender, RoutedEventArgs e)
        {
            EmbedMedia = true;
            DialogResult = true;
        }

        void Links_Click(object sender, RoutedEventArgs e)
        {
            EmbedMedia = false;
            DialogResult = true;
        }

        /// <summary>
        /// On cancel EmbedMedia stays at its default false, which must not be read as choosing
        /// separate files.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
