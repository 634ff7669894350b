/*
 * Runs the check as steps inside one window. The constructor wires the buttons and opens the code
 * step. OnClaim trades the code for a claim and keeps it in check, OnAllow runs Scan.Run on a
 * worker thread and keeps the gzip JSON in report, and Upload sends those bytes. The check field
 * must hold a successful claim before allow or decline are shown, and decline and every upload use
 * its token. ShowOnly switches among the five step controls, while info and status stay visible
 * and carry the text of the current step.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RendaLio
{
    /// <summary>
    /// One window, three steps: the admin's code, consent, then the scan and its upload, with a
    /// resend of the same bytes when the upload fails.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly Label info = new Label { Left = 20, Top = 20, Width = 440, Height = 100 };
        private readonly TextBox code = new TextBox { Left = 20, Top = 128, Width = 200 };
        private readonly Button claim = new Button { Text = "Үргэлжлүүлэх", Left = 230, Top = 126, Width = 150, Height = 28 };
        /// <summary>
        /// Allow, decline and resend share the claim button's row; ShowOnly keeps only the current
        /// step's controls visible, so buttons of different steps never show together.
        /// </summary>
        private readonly Button allow = new Button { Text = "Зөвшөөрөх", Left = 20, Top = 126, Width = 150, Height = 28 };
        private readonly Button decline = new Button { Text = "Татгалзах", Left = 180, Top = 126, Width = 150, Height = 28 };
        private readonly Button resend = new Button { Text = "Дахин илгээх", Left = 20, Top = 126, Width = 150, Height = 28 };
        private readonly Label status = new Label { Left = 20, Top = 168, Width = 440, Height = 60 };
        private Api.Claim check;
        /// <summary>
        /// Kept after a failed upload so that resend sends the same bytes without scanning again.
        /// </summary>
        private byte[] report;

        public MainForm()
        {
            Text = "RendaLio " + Api.Version;
            ClientSize = new Size(480, 240);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { info, code, claim, allow, decline, resend, status });
            AcceptButton = claim;
            claim.Click += OnClaim;
            allow.Click += OnAllow;
            decline.Click += OnDecline;
            resend.Click += async delegate { await Upload(); };
            CodeStep("");
        }

        /// <summary>
        /// Controls not passed are hidden; with no arguments every step control is hidden, as while
        /// a request or the scan runs.
        /// </summary>
        private void ShowOnly(params Control[] visible)
        {
            foreach (var c in new Control[] { code, claim, allow, decline, resend })
                c.Visible = visible.Contains(c);
        }

        private void CodeStep(string message)
        {
            info.Text = "Серверийн админаас авсан нэг удаагийн кодоо оруулна уу.";
            status.Text = message;
            code.Text = "";
            ShowOnly(code, claim);
        }

        private async void OnClaim(object sender, EventArgs e)
        {
            // Disabled for the request and re-enabled in finally, whether the claim succeeds or
            // fails.
            claim.Enabled = false;
            status.Text = "Сервертэй холбогдож байна...";
            try
            {
                check = await Api.ClaimAsync(code.Text.Trim());
                info.Text = check.Staff + " (" + check.Label + ") таны компьютерийг шалгах хүсэлт илгээлээ (шалгалт " + check.CheckId + ").\n\n" +
                            "Серверийн дүрэм зөрчдөг программ байгаа эсэхийг шалгахын тулд систем, ажиллаж буй программ, файлын мэдээллийг цуглуулж илгээнэ.";
                status.Text = "";
                ShowOnly(allow, decline);
            }
            catch (ApiException ex) { status.Text = ex.Message; }
            finally { claim.Enabled = true; }
        }

        private async void OnDecline(object sender, EventArgs e)
        {
            ShowOnly();
            await Api.DeclineAsync(check.Token);
            CodeStep("Шалгалтаас татгалзлаа.");
        }

        private async void OnAllow(object sender, EventArgs e)
        {
            ShowOnly();
            status.Text = "Компьютерийг шалгаж байна...";
            // Copied to a local so the worker thread does not read the form's field.
            var checkId = check.CheckId;
            // BeginInvoke posts each directory name to the UI thread without waiting for it, since
            // the label may only be changed on that thread.
            var result = await Task.Run(() => Scan.Run(checkId, dir => BeginInvoke((Action)(() => status.Text = "Шалгаж байна: " + dir))));
            report = Api.Gzip(Api.Json().Serialize(result));
            await Upload();
        }

        private async Task Upload()
        {
            ShowOnly();
            status.Text = "Тайланг илгээж байна...";
            try
            {
                await Api.UploadAsync(check.Token, report);
                status.Text = "Шалгалт дууслаа. Тайлан амжилттай илгээгдлээ.";
            }
            catch (ApiException ex)
            {
                status.Text = ex.Message;
                // Only resend stays visible after a failure; after a success no button is shown.
                ShowOnly(resend);
            }
        }
    }
}
