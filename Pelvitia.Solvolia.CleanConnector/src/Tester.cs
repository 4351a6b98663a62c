/*
 * Runs a small Windows Forms dialog that asks whether to remove the connector from MOM and then
 * does so through CConnector. Main checks for an "/Uninstall" argument. The constructor reads the
 * connector state and sets the texts to Japanese or English from the user's locale country. It
 * then either shows the prompt with its buttons enabled or closes at once, which happens for an
 * uninstall run or when the connector is already cleaned. Interactive runs enter the message loop
 * and wait for OK or Cancel. Uninstall runs call GoClean directly, which reports the result in a
 * message box and closes the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.InteropServices;

namespace Pelvitia.Solvolia.CleanConnector
{
	/// <summary>
	/// NetFleコネクタ削除ツール、実行用クラス
	/// </summary>
	public class Tester : System.Windows.Forms.Form
	{
		//LCType:言語コード取得＆対応（取得する情報）
		private const uint LOCALE_USER_DEFAULT=0x00000400;   //Note:ﾕｰｻﾞｰﾃﾞﾌｫﾙﾄなら1
		private const uint LOCALE_SYSTEM_DEFAULT=0x00000800;
		private const uint LOCALE_SENGCOUNTRY=0x1002;  //Note:現在の国名

		//戻り値：返される言語IDの定義
		private const int LANG_JPN=1;
		private const int LANG_ENG=2;
		
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label label1;

		private CConnector cleaner;
		private int lang = LANG_ENG;

		//メッセージファイルハンドラ
		private ResourceManager resources;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// フォームクラス
		/// </summary>
		/// <param name="nowUninstalling"></param>
		public Tester( bool nowUninstalling )
		{
			InitializeComponent();

			//メッセージファイルハンドラを生成する
			resources = new ResourceManager("Pelvitia.Solvolia.cConnector.Messages", this.GetType().Assembly);
			//現在のエントリアセンブリ配置フォルダへのパスを取得
			System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			//削除作業クラスを生成 
			cleaner = new CConnector();

			//言語コード取得
			int size = GetLocaleInfo(LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, null, 0);
			if ( size > 0 )
			{
				string country = new string(' ',size);
				int length = GetLocaleInfo(LOCALE_USER_DEFAULT, LOCALE_SENGCOUNTRY, country, size);
				if ( length > 0 )
				{
					if (country.CompareTo("Japan") == 0)
					{
						lang = LANG_JPN;
					}
					else
					{
						lang = LANG_ENG;
					}
				}
				else
				{
					lang = LANG_ENG;
				}
			}
			else
			{
				lang = LANG_ENG;
			}

			this.StartPosition = FormStartPosition.CenterScreen;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			if (lang == LANG_JPN)
			{
				this.Text = "コネクタ削除ツール";
				this.label1.Text="MOMからコネクタを削除しますか？";
			}
			else
			{
				this.Text = "Connector Deletion Tool";
				this.label1.Text="Is the connector deleted from MOM?";
			}

			// Buttons are enabled only for an interactive run with the connector not yet cleaned.
			// For example, "/Uninstall" with Cleaned false disables them and leaves the removal to
			// Main calling GoClean.
			if( !nowUninstalling && !cleaner.Cleaned )
			{
				this.okButton.Enabled = true;
				this.cancelButton.Enabled = true;
				this.Show();
			}
			else
			{
				//アンインストールから起動されている場合は、ユーザーの操作が不要
				this.okButton.Enabled = false;
				this.cancelButton.Enabled = false;
				this.Show();
				// The warning appears only for interactive runs, so an uninstall run closes
				// without a message.
				if (!nowUninstalling)
				{
					if (lang == LANG_JPN)
					{
						MessageBox.Show("コネクタは、すでに削除されています。", "警告", MessageBoxButtons.OK,MessageBoxIcon.Warning);
					}
					else
					{
						MessageBox.Show("The connector has already been deleted.", "Warning", MessageBoxButtons.OK,MessageBoxIcon.Warning);
					}
				}
				this.Close();
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			bool uninstalling = false;
			//アンインストールから起動されたかチェック
			if (args.Length > 0)
			{
				// Only an exact, case-sensitive match of the first argument counts. "/uninstall",
				// or the flag in a later position, gives an interactive run.
				if (args[0].Equals("/Uninstall"))
				{
					uninstalling = true;
				}
			}
			//初期化
			Tester tester = new Tester(uninstalling);

			// When the connector is already cleaned nothing more happens here, because the
			// constructor has already closed the form.
			if (!tester.cleaner.Cleaned)
			{
				//コネクタ削除が完了していない場合は愚痴る
				if( !uninstalling )
				{
					// ユーザー操作で起動されたなら
					Application.Run( tester );  //Note:MessageBox等ダイアログを表示可
				}
				else
				{
					// アンインストールから起動されたなら
					tester.GoClean();
				}
			}
		}
		
		#region "言語情報取得用API宣言"
		[DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern int GetLocaleInfo(uint Locale, uint LCType,[System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpLCData,int cchData);
		#endregion

		#region "フォームデザイナ構築によるコード"
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// Through AcceptButton, Enter triggers okButton, and through CancelButton, Escape triggers
		/// cancelButton.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Tester));
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(56, 48);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(64, 23);
			this.okButton.TabIndex = 0;
			this.okButton.Text = @"OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(192, 48);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(64, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = @"Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label1.Location = new System.Drawing.Point(48, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(216, 23);
			this.label1.TabIndex = 2;
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// Tester
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 86);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Tester";
			this.Load += new System.EventHandler(this.Tester_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// OKボタンクリックイベント
		/// </summary>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			//ﾎﾞﾀﾝのアクチブ状態を変更 
			this.okButton.Enabled = false;
			// Both buttons are disabled before the removal so that no second click can start it
			// again while its message boxes are open.
			this.cancelButton.Enabled = false;
			GoClean();
			this.Close();
		}

		/// <summary>
		/// キャンセルボタンクリックイベント
		/// </summary>
		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			DialogResult psResult;
			if (lang == LANG_JPN)
			{
				psResult = MessageBox.Show("アンインストール後はコネクタを削除できません。\nよろしいですか？", "確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
			}
			else
			{
				psResult = MessageBox.Show("After it uninstalls it, the connector cannot be deleted.\nIs it good?", "confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
			}
			// Any other answer leaves the form open so the user can still choose OK.
			if(psResult == DialogResult.OK)
			{
				//確認でOKが押された場合は、何もせず終了する
				this.Close();
			}
		}
		
        private void GoClean()
		{
			// When the connector is already cleaned, the method does nothing at all, closing
			// included.
			if (!cleaner.Cleaned)
			{
				try 
				{
					// NetFleの登録情報を削除
					cleaner.RemoveRegistration();
					if (lang == LANG_JPN)
					{
						MessageBox.Show("コネクタの削除に成功しました。", "成功", MessageBoxButtons.OK,MessageBoxIcon.Information);
					}
					else
					{
						MessageBox.Show("It succeeded in the deletion of the connector.", "Success", MessageBoxButtons.OK,MessageBoxIcon.Information);
					}
				}
				catch (Exception e)
				{
					if (lang == LANG_JPN)
					{
						MessageBox.Show("コネクタの削除に失敗しました。\n" + e.Message, "エラー", MessageBoxButtons.OK,MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show("It failed in the deletion of the connector.\n" + e.Message, "Error", MessageBoxButtons.OK,MessageBoxIcon.Error);
					}
				}
				finally
				{
					// 解除ボタンクリック（or アンセットアップ終了）で終了する。
					this.Close();
				}
			}
		}

		private void Tester_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
