/*
 * Tests the service manager's texts and its settings form. LanguageManager is read under a UI
 * culture switched for the call and restored in finally. The Main form is driven by invoking its
 * private click and closing handlers and reading its private controls through reflection. Results
 * are checked both on the controls and in a fresh Configuration read from storage, and the stored
 * settings are reset to defaults before and after.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PrintShopServer;
using PrintShopServer.Resources;
using Xunit;

/// <summary>
/// The service manager (003): its texts, and its settings jobs through the form's own handlers.
/// </summary>
public class ServiceManagerTests
{
	static T field<T>(Main form, string name)
	{
		// Reads a private instance field of Main by name; a misspelt name makes GetField return
		// null and the call fail.
		return (T)typeof(Main).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
	}

	static void call(Main form, string handler)
	{
		// Handlers get the form as sender and EventArgs.Empty, as a click would pass them.
		typeof(Main).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, EventArgs.Empty });
	}

	static string text(string culture, ResourceSource source, string name)
	{
		CultureInfo before = Thread.CurrentThread.CurrentUICulture;
		Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
		try { return new LanguageManager(source).GetString(name); }
		finally { Thread.CurrentThread.CurrentUICulture = before; }
	}

	[Fact]
	public void LanguageManagerServesTheUsersLanguageElseTheDefaultTexts()
	{
		// de-AT falls back to the de texts ("Min:"), while cultures without their own texts, such
		// as zh-TW and ja-JP, get the default ones. The static GetString reads under the current
		// culture.
		Assert.Equal("Print Shop Server - Service Manager", text("de-DE", ResourceSource.Form_Main, "Title"));
		Assert.Equal("Min:", text("de-AT", ResourceSource.Form_Main, "lblThreadCountMin"));
		Assert.Equal("PrintShop Server - Service Manager", text("fr-FR", ResourceSource.Form_Main, "Title"));
		Assert.Equal("Minimal number of PrintShop Mail threads", text("zh-TW", ResourceSource.Form_Main, "lblThreadCountMin"));
		Assert.Equal("Running", text("ja-JP", ResourceSource.Form_Main, "StatusRunning"));
		Assert.Equal("The value must be a whole number.", text("de-DE", ResourceSource.Messages, "InvalidIntegerValue"));
		Assert.Equal("Do you want to restore the default settings?", LanguageManager.GetString(ResourceSource.Messages, "RestoreDefaultSettings"));
	}

	[Fact]
	public void TheFormResetsSavesAndRefusesSettings()
	{
		Configuration configuration = new Configuration();
		configuration.ResetDefaults();
		using (Main form = new Main())
		{
			TextBox min = field<TextBox>(form, "txtThreadCountMin"), max = field<TextBox>(form, "txtThreadCountMax"),
				threadTtl = field<TextBox>(form, "txtThreadTTL"), documentTtl = field<TextBox>(form, "txtDocumentTTL");
			ErrorProvider errors = field<ErrorProvider>(form, "errorProvider1");
			try
			{
				// btnReset_Click fills the boxes from storage, here the defaults 1, 4, 60 and 300.
				call(form, "btnReset_Click");
				Assert.Equal(new[] { "1", "4", "60", "300" }, new[] { min.Text, max.Text, threadTtl.Text, documentTtl.Text });

				min.Text = "2";
				max.Text = "6";
				documentTtl.Text = "-1";
				// A valid save stores all four values and disables btnSave until something
				// changes.
				call(form, "btnSave_Click");
				Assert.Equal(2, new Configuration().GetThreadCountMin());
				Assert.Equal(6, new Configuration().GetThreadCountMax());
				Assert.Equal(-1, new Configuration().GetDocumentTTL());
				Assert.False(field<Button>(form, "btnSave").Enabled);

				threadTtl.Text = "soon";
				// An unparsable thread TTL puts an error on its box and stores nothing, leaving
				// 60.
				call(form, "btnSave_Click");
				Assert.NotEqual(string.Empty, errors.GetError(threadTtl));
				Assert.True(field<Button>(form, "btnReset").Enabled);
				Assert.Equal(60, new Configuration().GetThreadTTL());

				threadTtl.Text = "60";
				min.Text = "7";
				// A min of 7 against a max of 6 is refused the same way, so the stored min stays
				// 2.
				call(form, "btnSave_Click");
				Assert.NotEqual(string.Empty, errors.GetError(min));
				Assert.Equal(2, new Configuration().GetThreadCountMin());

				min.Text = "2";
				max.Text = "abc";
				threadTtl.Text = "90";
				// One bad box stops the whole save: the valid thread TTL of 90 is not stored
				// either, and the typed text is left as it was.
				call(form, "btnSave_Click");
				Assert.NotEqual(string.Empty, errors.GetError(max));
				Assert.Equal("abc", max.Text);
				Assert.Equal(60, new Configuration().GetThreadTTL());

				// Reset puts the stored values back over what was typed
				min.Text = "x";
				call(form, "btnReset_Click");
				Assert.Equal(new[] { "2", "6", "60", "-1" }, new[] { min.Text, max.Text, threadTtl.Text, documentTtl.Text });

				// closing with a typed value that was not saved asks first; closing the question cancels
				min.Text = "3";
				bool asked = false;
				// The close question is modal and blocks the handler call, so a form timer fires
				// while it is open. The timer closes any open form other than the main one and
				// records that a question was asked.
				System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 500 };
				answer.Tick += delegate
				{
					foreach (Form question in Application.OpenForms)
						if (question != form)
						{
							asked = true;
							question.Close();
							return;
						}
				};
				answer.Start();
				FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
				typeof(Main).GetMethod("Main_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, closing });
				answer.Stop();
				Assert.True(asked);
				Assert.True(closing.Cancel);
			}
			finally
			{
				// The stored settings go back to defaults so later tests start from them.
				configuration.ResetDefaults();
			}
		}
	}
}
