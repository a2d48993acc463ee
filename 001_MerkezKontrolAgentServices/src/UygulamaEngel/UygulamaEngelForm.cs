using System.Drawing;
using System.Windows.Forms;

namespace MerkezKontrol.Agent.Services.UygulamaEngel;

/// <summary>"Bu uygulama engellendi" bildirimi: program adı, yolu ve kurumun mesajı.</summary>
public sealed class UygulamaEngelForm : Form
{
    public UygulamaEngelForm(string yol, string isim, string metin)
    {
        Text = "Uygulama engellendi";
        Icon = SelfServiceTrayService.LoadAppIcon(0);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(460, 220);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);

        var baslik = new Label
        {
            Text = $"{isim} bu bilgisayarda kurum tarafından engellenmiştir.",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(180, 30, 30),
            Location = new Point(20, 18), Size = new Size(420, 48)
        };
        var yolEtiketi = new Label { Text = yol, ForeColor = Color.Gray, Location = new Point(20, 68), Size = new Size(420, 36), AutoEllipsis = true };
        var mesaj = new Label
        {
            Text = string.IsNullOrWhiteSpace(metin) ? "Bilgi için bilgi işlem birimine başvurun." : metin.Trim(),
            Location = new Point(20, 106), Size = new Size(420, 60)
        };
        var tamam = new Button { Text = "Tamam", DialogResult = DialogResult.OK, Location = new Point(350, 176), Size = new Size(90, 30) };
        AcceptButton = tamam;
        Controls.AddRange(new Control[] { baslik, yolEtiketi, mesaj, tamam });
    }
}
