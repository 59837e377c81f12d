/*
 * Shows one whole texture scaled to fit, titled with its id and size. The form owns the bitmap
 * and disposes it when it closes.
 */
namespace NeuroCacheViewer;

internal sealed class PreviewForm : Form
{
    private readonly Bitmap _image;

    public PreviewForm(string id, Bitmap image)
    {
        _image = image;
        Text = $"{id} ({image.Width} x {image.Height})";
        Width = 900;
        Height = 760;
        BackColor = Color.FromArgb(17, 22, 31);
        StartPosition = FormStartPosition.CenterParent;
        Theme.Apply(this);
        Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _image.Dispose();
        base.OnFormClosed(e);
    }
}
