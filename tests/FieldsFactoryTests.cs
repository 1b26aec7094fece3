/*
 * Drives the settings form end to end on real data files written beside the program. Each test
 * rewrites cfg.dat, settings.ini and the English language file, builds a MainForm, finds controls
 * by tab and type, and checks either the loaded values or the file written back. Message boxes and
 * other modal dialogs are answered from a Windows Forms timer, whose ticks keep arriving while a
 * dialog runs its own message loop. Process checks read /proc to count running iContact.exe
 * copies.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

// The tests share the data files next to the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iContactCfg.Tests
{
	/// <summary>
	/// Runs the settings form on data files written next to the program, where FieldsFactory looks.
	/// </summary>
	public class FieldsFactoryTests
	{
		static readonly string dir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

		/// <summary>
		/// Each record opens with a Field= line, followed by Name, Label and type-specific keys
		/// such as Length, Filter, Values or Min/Max. The title label holds an '=' to check that
		/// only the first '=' splits a line.
		/// </summary>
		const string Cfg = "Field=Special\nName=FormTitle\nLabel=Title (A=B)\n"
			+ "Field=Text\nName=Owner\nLabel=Owner\nLength=10\n"
			+ "Field=Separator\nName=More\nLabel=More\n"
			+ "Field=FileCombo\nName=Language\nLabel=Language\nFilter=Lang\\*.clng\n"
			+ "Field=IntCombo\nName=Sort\nLabel=Sort\nValues=A;B;C\n"
			+ "Field=Int\nName=Rows\nLabel=Rows\nMin=1\nMax=50\n"
			+ "Field=Checkbox\nName=Photos\nLabel=Photos\n"
			+ "Field=File\nName=Tone\nLabel=Tone\nFilter=All|*.*\n";

		/// <summary>
		/// The "; kept" comment line must survive a save, as the save tests check.
		/// </summary>
		const string Settings = "[main]\n; kept\nOwner=Anna\nLanguage=english\nSort=2\nRows=10\nPhotos=1\nTone=ring.wav\n";

		/// <summary>
		/// xUnit builds a new instance per test, so every test starts from these files; german.clng
		/// is deleted so one left by an earlier test cannot change the labels.
		/// </summary>
		public FieldsFactoryTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "Lang"));
			File.Delete(Path.Combine(dir, "Lang/german.clng"));
			Write("cfg.dat", Cfg);
			Write("settings.ini", Settings);
			Write("Lang/english.clng", "Owner=Owner name\nOwner_Help=Who owns the list, e.g. Owner=Anna.\nB=Bee\n");
		}

		static void Write(string name, string text)
		{
			File.WriteAllText(Path.Combine(dir, name), text);
		}

		/// <summary>
		/// The n-th control of the given type on the tab with the given title, brought to the front.
		/// </summary>
		static Control Find(Form form, string tab, Type type, int n)
		{
			// The form's first control is taken to be the TabControl holding one page per tab.
			TabControl tabs = (TabControl)form.Controls[0];
			foreach (TabPage page in tabs.TabPages)
			{
				foreach (Control control in page.Controls)
				{
					// n counts down only on controls that match both tab and type, because &&
					// stops early: with n = 1 the first match moves n to 0 and the second match is
					// returned. If there are too few matches, null is returned.
					if (page.Text == tab && control.GetType() == type && n-- == 0)
					{
						// Selecting the page puts it in front, so a later click or dialog acts on
						// a visible control.
						tabs.SelectedTab = page;
						return control;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Runs action; each dialog that it opens is handed to answer, which closes it.
		/// </summary>
		static void WhileOpen(Action<Form> answer, Action action)
		{
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// OpenForms is copied first because closing a dialog changes that collection while
				// it is being walked.
				foreach (Form dialog in new ArrayList(Application.OpenForms))
				{
					if (dialog.Modal)
					{
						// The answer must close the dialog, otherwise it is answered again on
						// every tick.
						answer(dialog);
					}
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				// Disposing in finally stops the timer even when action throws, so it cannot
				// answer dialogs in a later test.
				timer.Dispose();
			}
		}

		/// <summary>
		/// Runs action, answering each message box with result; returns "caption: text" of each.
		/// </summary>
		static ArrayList Answer(DialogResult result, Action action)
		{
			ArrayList seen = new ArrayList();
			WhileOpen(delegate(Form box)
			{
				// The message text is read from the box's private msgbox_text field, because a
				// message box shows its caption, not its text, as Text.
				FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				seen.Add(box.Text + ": " + text.GetValue(box));
				// Setting DialogResult on a modal form closes it and makes that the value its show
				// call returns.
				box.DialogResult = result;
			}, action);
			return seen;
		}

		/// <summary>
		/// The ids of the running processes named iContact.exe, once there are as many as expected
		/// or five seconds have passed.
		/// </summary>
		static ArrayList Running(int expected)
		{
			ArrayList ids = new ArrayList();
			// 50 tries with a 100 ms sleep give the five seconds. If the count never matches, the
			// last list is returned whatever its size.
			for (int wait = 0; wait < 50; wait++)
			{
				ids.Clear();
				foreach (string proc in Directory.GetDirectories("/proc"))
				{
					try
					{
						// stat reads "pid (name) state ..."; an ended process not yet reaped is in state Z.
						string stat = File.ReadAllText(proc + "/stat");
						if (stat.Contains(" (iContact.exe) ") && !stat.Contains(") Z "))
						{
							// The directory name under /proc is the process id.
							ids.Add(int.Parse(Path.GetFileName(proc)));
						}
					}
					catch (Exception) {}
				}
				if (ids.Count == expected)
				{
					break;
				}
				Thread.Sleep(100);
			}
			return ids;
		}

		[Fact]
		public void LoadsEveryFieldWithItsValueAndLabel()
		{
			using (MainForm form = new MainForm())
			{
				Assert.Equal("Title (A=B)", form.Text);
				ArrayList tabs = new ArrayList();
				foreach (TabPage page in ((TabControl)form.Controls[0]).TabPages)
				{
					tabs.Add(page.Text);
				}
				// The Separator field starts the "More" tab, so Owner, which comes before it,
				// lands on "General".
				Assert.Equal(new object[] { "General", "More", "?" }, tabs.ToArray());
				Assert.Equal("Owner name", Find(form, "General", typeof(Label), 0).Text);
				Assert.Equal("Anna", Find(form, "General", typeof(TextBox), 0).Text);
				Assert.Equal("english", Find(form, "More", typeof(ComboBox), 0).Text);
				// Sort=2 selects the third of Values A;B;C; item 1 reads "Bee" because
				// english.clng maps B to Bee.
				Assert.Equal("C", Find(form, "More", typeof(ComboBox), 1).Text);
				Assert.Equal("Bee", ((ComboBox)Find(form, "More", typeof(ComboBox), 1)).Items[1]);
				Assert.Equal("10", Find(form, "More", typeof(TextBox), 0).Text);
				Assert.True(((CheckBox)Find(form, "More", typeof(CheckBox), 0)).Checked);
				Assert.Equal("ring.wav", Find(form, "More", typeof(TextBox), 1).Text);
				// Loading alone must not count as a change.
				Assert.False(form.factory.HasConfigChanged());
			}
		}

		[Fact]
		public void ReadsTheLanguageThatTheSettingsNameElseEnglish()
		{
			// The first form has german.clng to read, the second names german but lacks the file,
			// and the third names no language; the last two both fall back to the English label.
			Write("settings.ini", Settings.Replace("english", "german"));
			Write("Lang/german.clng", "Owner=Besitzer\n");
			using (MainForm form = new MainForm())
			{
				Assert.Equal("Besitzer", Find(form, "General", typeof(Label), 0).Text);
				Assert.Equal("german", Find(form, "More", typeof(ComboBox), 0).Text);
			}
			File.Delete(Path.Combine(dir, "Lang/german.clng"));
			using (MainForm form = new MainForm())
			{
				Assert.Equal("Owner name", Find(form, "General", typeof(Label), 0).Text);
			}
			Write("settings.ini", Settings.Replace("Language=english\n", ""));
			using (MainForm form = new MainForm())
			{
				Assert.Equal("Owner name", Find(form, "General", typeof(Label), 0).Text);
			}
		}

		[Fact]
		public void HelpButtonShowsTheFieldsHelp()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				Button help = (Button)Find(form, "General", typeof(Button), 0);
				// The help text comes from the Owner_Help line of the language file and is shown
				// under the caption "Description".
				Assert.Equal(new object[] { "Description: Who owns the list, e.g. Owner=Anna." }, Answer(DialogResult.OK, delegate { help.PerformClick(); }).ToArray());
				// A field without a help text gets no [?] button.
				Assert.Null(Find(form, "More", typeof(Button), 1));
			}
		}

		[Fact]
		public void NumberFieldWarnsOfTextAndOfValuesOutOfRange()
		{
			using (MainForm form = new MainForm())
			{
				Control rows = Find(form, "More", typeof(TextBox), 0);
				// "x" gives the numeric warning and "99" the range warning; "50" is accepted
				// because Max is inclusive, and an empty box gives no warning.
				ArrayList seen = Answer(DialogResult.OK, delegate { rows.Text = "x"; rows.Text = "99"; rows.Text = "50"; rows.Text = ""; });
				Assert.Equal(new object[] { "Wrong Value: Numeric value required.", "Wrong Range: Range should be between 1 and 50." }, seen.ToArray());
			}
		}

		[Fact]
		public void FileButtonPutsThePickedFileIntoTheField()
		{
			string picked = Path.Combine(dir, "cfg.dat");
			using (MainForm form = new MainForm())
			{
				form.Show();
				WhileOpen(delegate(Form dialog)
				{
					// The file name box follows the file type box on the dialog.
					dialog.Controls[7].Text = picked;
					((Button)dialog.Controls[2]).PerformClick();
				}, delegate { ((Button)Find(form, "More", typeof(Button), 0)).PerformClick(); });
				Assert.Equal(picked, Find(form, "More", typeof(TextBox), 1).Text);
			}
		}

		[Fact]
		public void LoadErrorsNameTheFileAndLine()
		{
			Write("cfg.dat", "Field=Text\nName=Owner\n\nLbl=Owner\n");
			MethodInfo main = typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(new object[] { ": Error reading the cfg.dat at line 4: Lbl=Owner" }, Answer(DialogResult.OK, delegate { main.Invoke(null, null); }).ToArray());
			// The reader of cfg.dat is left open by the error until it is collected.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			File.Delete(Path.Combine(dir, "settings.ini"));
			Exception e = Assert.Throws<Exception>(delegate { new MainForm(); });
			// The missing-file message joins dir and the name with a backslash, whatever the
			// platform's separator.
			Assert.Equal("Unable to open " + dir + "\\settings.ini", e.Message);
		}

		[Fact]
		public void OkSavesTheFormKeepingCommentsAndAddingMissingFields()
		{
			// Tone is removed so the save has to append it, as the empty "Tone=" at the end.
			Write("settings.ini", Settings.Replace("Tone=ring.wav\n", ""));
			using (MainForm form = new MainForm())
			{
				form.Show();
				Find(form, "General", typeof(TextBox), 0).Text = "Bob";
				((ComboBox)Find(form, "More", typeof(ComboBox), 1)).SelectedIndex = 0;
				// With no iContact.exe running, nothing is asked.
				Assert.Empty(Answer(DialogResult.No, delegate { form.Menu.MenuItems[0].PerformClick(); }));
				Assert.False(form.factory.HasConfigChanged());
			}
			// Each field written back is followed by an empty line, while the section header and
			// the comment stay as they were.
			Assert.Equal("[main]\n; kept\nOwner=Bob\n\nLanguage=english\n\nSort=0\n\nRows=10\n\nPhotos=1\n\nTone=\n\n",
				File.ReadAllText(Path.Combine(dir, "settings.ini")));
		}

		[Fact]
		public void SavingRestartsTheRunningProgramWhenAsked()
		{
			// A real iContact.exe beside the program is started so that the save finds it running
			// and offers a restart.
			Process old = Process.Start(Path.Combine(dir, "iContact.exe"));
			try
			{
				Assert.Equal(new object[] { old.Id }, Running(1).ToArray());
				using (MainForm form = new MainForm())
				{
					Assert.Equal(new object[] { "Saved: Restart iContact?" }, Answer(DialogResult.Yes, delegate { form.factory.SaveSettings(); }).ToArray());
				}
				// Answering Yes must end the old process and start a new one, which gets a
				// different id.
				Assert.True(old.WaitForExit(5000));
				ArrayList started = Running(1);
				Assert.Single(started);
				Assert.NotEqual(old.Id, started[0]);
			}
			finally
			{
				// Whatever copy is still running is killed so that it cannot affect Running in
				// later tests; this waits up to five seconds if the count is not one.
				foreach (int id in Running(1))
				{
					Process.GetProcessById(id).Kill();
				}
			}
		}

		[Fact]
		public void ClosingAfterAChangeAsksToSave()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				Find(form, "General", typeof(TextBox), 0).Text = "Bob";
				// Cancel closes the form, and the Closing handler asks because the owner was
				// changed; Yes saves before the form goes.
				Assert.Equal(new object[] { "Exit: Save changes before exit?" }, Answer(DialogResult.Yes, delegate { form.Menu.MenuItems[1].PerformClick(); }).ToArray());
			}
			Assert.Contains("Owner=Bob", File.ReadAllText(Path.Combine(dir, "settings.ini")));
		}

		[Fact]
		public void CfgWithoutFieldsIsALoadError()
		{
			// A cfg.dat holding only the Special title field has no real field, which counts as an
			// error.
			Write("cfg.dat", "; only a title\nField=Special\nName=FormTitle\nLabel=Title\n");
			Exception e = Assert.Throws<Exception>(delegate { new MainForm(); });
			Assert.Equal("No valid data found in cfg.dat, please check its contents", e.Message);
		}

		[Fact]
		public void SettingsWithoutASectionOrAFieldInAnotherCaseOrHoldingEqualsAreKeptOnSave()
		{
			// The section header is dropped, "language" is lowercased, the owner value gets an
			// '=', and an unknown key is appended.
			Write("settings.ini", Settings.Replace("[main]\n", "").Replace("Language=", "language=").Replace("Anna", "Anna=A") + "Extra=kept\n");
			using (MainForm form = new MainForm())
			{
				Assert.Equal("english", Find(form, "More", typeof(ComboBox), 0).Text);
				Assert.Equal("Anna=A", Find(form, "General", typeof(TextBox), 0).Text);
				Assert.False(form.factory.HasConfigChanged());
				form.factory.SaveSettings();
			}
			// The lowercase key keeps its case and the unknown Extra line is written back after
			// the known fields.
			Assert.Equal("; kept\nOwner=Anna=A\n\nlanguage=english\n\nSort=2\n\nRows=10\n\nPhotos=1\n\nTone=ring.wav\n\nExtra=kept\n\n",
				File.ReadAllText(Path.Combine(dir, "settings.ini")));
		}
	}
}
