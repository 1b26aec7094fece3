/*
 * Builds a settings editor at run time: it reads name=value pairs from settings.ini, UI text from
 * a language file, and a field list from cfg.dat, then creates one tabbed control row per field on
 * the given form. The constructor must run ReadSettings, then ReadLanguage, then CreateFields,
 * because the language file is chosen by a setting and the controls take their labels and values
 * from both maps. controlMap links each created control back to its field so that HasConfigChanged
 * and SaveSettings can read GUI values by setting name. SaveSettings rewrites settings.ini in the
 * original order with its comments and can restart the main program.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;

namespace iContactCfg
{
	/// <summary>
	/// Summary description for FieldsFactory.
	/// </summary>
	internal class FieldsFactory
	{
		// message texts
		static string msgHelpHdr = "Description";
		/// <summary>
		/// These texts and msgHelpHdr are defaults that ProcessSpecialField can replace with labels
		/// from special fields in cfg.dat; because they are static, a replacement stays in effect
		/// for every later dialog in the process.
		/// </summary>
		static string msgWrongInt = "Numeric value required.";
		static string msgWrongIntHdr = "Wrong Value";
		static string msgWrongIntRange = "Range should be between {0} and {1}.";
		static string msgWrongIntRangeHdr = "Wrong Range";
		static string msgSaveOnExit = "Save changes before exit?";
		static string msgSaveOnExitHdr = "Exit";
		static string msgRestartContacts = "Restart iContact?";
		static string msgRestartContactsHdr = "Saved";
		static string msgAbout = "About:";

		#region DLLimports
		/// <summary>
		/// Native window functions from the device's coredll; SaveSettings uses them to find the
		/// main program's window and close it before starting the program again.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="FindWindow")]
		public static extern IntPtr FindWindow(string ClassName, string WindowName);

		[DllImport("coredll.dll", EntryPoint="DestroyWindow")]
		public static extern bool DestroyWindow(IntPtr Window);
		#endregion

		#region Private const
		/// <summary>
		/// Main EXE.
		/// </summary>
		private const string iContactExe = "iContact.exe";
		/// <summary>
		/// Settings file
		/// </summary>
		private const string iniFile = "settings.ini";
		/// <summary>
		/// Config file
		/// </summary>
		private const string cfgFile = "cfg.dat";
		/// <summary>
		/// Prefix of language file
		/// </summary>
		private const string lngPrefix = @"Lang\";
		/// <summary>
		/// Postfix of language file
		/// </summary>
		private const string lngExt = ".clng";
		/// <summary>
		/// Margin to top of form
		/// </summary>
		private const int nMarginTop = 5;
		/// <summary>
		/// Margin to left of form
		/// </summary>
		private const int nMarginLeft = 2;
		/// <summary>
		/// Item spacing
		/// </summary>
		private const int nItemSpacing = 3;
		/// <summary>
		/// About message
		/// </summary>
		private const string msgVersion = "iContactCfg v1.15 (c) bravero";
		#endregion

		#region Private fields
		/// <summary>
		/// The form
		/// </summary>
		private Form form;
		/// <summary>
		/// Settings map
		/// </summary>
		private ArrayList settingsMap;
		/// <summary>
		/// Language map
		/// </summary>
		private ArrayList languageMap;
		/// <summary>
		/// Controls map
		/// </summary>
		private ArrayList controlMap;
		/// <summary>
		/// Program path
		/// </summary>
		private string programPath;
		/// <summary>
		/// Field type enumeration.
		/// </summary>
		private enum MyFieldType
		{
			/// <summary>
			/// ftUnknown is what the type overload of GetPair returns for an unrecognised Field=
			/// value; CreateFields has no case for it and throws. ftSpecial fields create no
			/// control and are handled by ProcessSpecialField.
			/// </summary>
			ftUnknown,
			ftSpecial,
			ftText,
			ftFileCombo,
			ftIntCombo,
			ftInt,
			ftCheckbox,
			ftSeparator,
			ftFile
		};

		/// <summary>
		/// One field record parsed from cfg.dat. value starts as "", so a field that has no entry
		/// in settings.ini gets an empty stored value when GetFieldValue adds it.
		/// </summary>
		private class MyField
		{
			public string name;
			public string label;
			public string help;
			public MyFieldType type;
			public string value = "";
		};

		private class MySpecialField : MyField
		{
		};

		private class MyTextField : MyField
		{
			/// <summary>
			/// Read from the Length= key and used as the TextBox MaxLength.
			/// </summary>
			public int length;
		};

		private class MyFileComboField : MyField
		{
			/// <summary>
			/// File pattern passed to DirectoryInfo.GetFiles on the program directory, for example
			/// "*.clng".
			/// </summary>
			public string filter;
		};

		private class MyIntComboField : MyField
		{
			/// <summary>
			/// The saved setting is the selected index in this list, not the label text, so
			/// reordering the Values= entries changes what stored numbers mean.
			/// </summary>
			public ArrayList values; // labels
		}

		private class MyIntField : MyField
		{
			/// <summary>
			/// Bounds used only by intFieldChangedEventHandler to warn the user; an out-of-range
			/// value is still kept and saved.
			/// </summary>
			public int min;
			public int max;
		};

		private class MyCheckboxField : MyField
		{
		};

		private class MyFileField : MyField
		{
			/// <summary>
			/// Filter string given to OpenFileDialog, in that dialog's "description|pattern" form.
			/// </summary>
			public string filter;
		};

		private class MySeparatorField : MyField
		{
		};

		/// <summary>
		/// The item class for control map
		/// </summary>
		private class ControlMapItem
		{
			/// <summary>
			/// label, help and extra stay null when a field type has none; an item whose control is
			/// null is never added to controlMap by CreateFields.
			/// </summary>
			public MyField field;		// MyXXXField, keeps original field settings
			public Control control;		// pointer to control in GUI
			public Control label;		// pointer to label in GUI
			public Control help;		// pointer to button [?] in GUI
			public Control extra;		// pointer to extra control in GUI
		};

		/// <summary>
		/// The item class for settings map
		/// </summary>
		private class SettingsMapItem
		{
			/// <summary>
			/// Section header in force when the pair was read; pairs before any header get "", and
			/// SaveSettings writes no header for them.
			/// </summary>
			public string section;
			public string name;
			public string value;
			/// <summary>
			/// Comment lines that came before this pair in the file; SaveSettings writes them back
			/// just before the pair.
			/// </summary>
			public ArrayList comments;

			public SettingsMapItem() {}

			/// <summary>
			/// ReadSettings reuses one item as a read buffer and stores a copy per pair. The
			/// comments list is shared by reference, but each stored pair still has its own list
			/// because GetIniPair assigns a new list at the start of every call.
			/// </summary>
			public SettingsMapItem(SettingsMapItem item)
			{
				section = item.section;
				name = item.name;
				value = item.value;
				comments = item.comments;
			}
		};

		/// <summary>
		/// The item class for language map
		/// </summary>
		private class LanguageMapItem
		{
			public string key;
			public string value;

			public LanguageMapItem() {}

			/// <summary>
			/// Copy used by ReadLanguage, which reuses a single item as its read buffer.
			/// </summary>
			public LanguageMapItem(LanguageMapItem item)
			{
				key = item.key;
				value = item.value;
			}
		};

		/// <summary>
		/// Current processed section of settings file (in SettingsMap)
		/// </summary>
		private string currentSection = "";
		#endregion

		#region Private static data
		/// <summary>
		/// Right margin to border
		/// </summary>
		static int nMarginRight;
		/// <summary>
		/// Min label width (not to be squezzed)
		/// </summary>
		static int nMinLabelWidth;
		/// <summary>
		/// Max label width (don't grow over it)
		/// </summary>
		static int nMaxLabelWidth;
		/// <summary>
		/// Help button width (width of [?]).
		/// </summary>
		static int nHelpButtonWidth;
		#endregion

		#region Public methods
		/// <summary>
		/// Constructs the controls and fill then data.
		/// </summary>
		public FieldsFactory(Form form)
		{
			// assign reference
			this.form = form;
			// Location is the executable's path, so all data files are looked up next to the
			// program rather than in the current directory.
			programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// measure buttons
			Graphics g = this.form.CreateGraphics();
			// The help column width is the measured width of "?" plus 12 pixels of padding. These
			// layout values are static, so the most recently constructed instance sets them for
			// all.
			nHelpButtonWidth = (int)g.MeasureString("?", this.form.Font).Width + 12;
			g.Dispose();
			// calculate margins
			nMarginRight = this.form.Width / 20 + 2;
			// Example for a 240-pixel form with a 20-pixel help button: nMarginRight = 240/20+2 =
			// 14, field zone = 240-2-14-20 = 204, nMinLabelWidth = 102, nMaxLabelWidth = 816/5 =
			// 163.
			int nFieldZone = this.form.Width - nMarginLeft - nMarginRight - nHelpButtonWidth;
			nMinLabelWidth = nFieldZone / 2;
			nMaxLabelWidth = (nFieldZone * 4) / 5;
			// read settings
			ReadSettings();
			// read language
			ReadLanguage();
			// create
			CreateFields();
		}

		~FieldsFactory()
		{
		}

		/// <summary>
		/// Walks every settings entry, including those that GetFieldValue added during
		/// CreateFields, and returns true at the first entry whose GUI value differs from the
		/// stored string.
		/// </summary>
		public bool HasConfigChanged()
		{
			string value;
			IEnumerator i = settingsMap.GetEnumerator();
			while (i.MoveNext())
			{
				SettingsMapItem item = (SettingsMapItem)i.Current;
				// A settings entry with no matching control keeps its stored value.
				value = GetGuiFieldValue(item.name, item.value);
				if (value.CompareTo(item.value) != 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Save all controls to settings.ini
		/// </summary>
		public void SaveSettings()
		{
			// Overwrites settings.ini in the program directory. Pairs are written in map order, so
			// entries added later by GetFieldValue come after everything that was read.
			TextWriter tw = new StreamWriter(programPath + @"\" + iniFile);
			// currentSection is shared with reading; resetting it lets the first entry with a
			// non-empty section get its header written.
			this.currentSection = "";
			IEnumerator i = this.settingsMap.GetEnumerator();
			while (i.MoveNext())
			{
				SettingsMapItem item = (SettingsMapItem)i.Current;
				// The GUI value is written back into the map before writing, so after saving,
				// HasConfigChanged compares against the saved values. An entry with no control
				// keeps its stored value.
				item.value = GetGuiFieldValue(item.name, item.value);
				// A header is written whenever an entry's section differs from the previous
				// entry's, so appended "main" entries get a fresh [main] header if the entry
				// before them was in another section.
				if (this.currentSection.CompareTo(item.section) != 0)
				{
					this.currentSection = item.section;
					tw.WriteLine("[" + this.currentSection + "]");
				}
				if (item.comments != null)
				{
					for (int j=0; j<item.comments.Count; j++)
					{
						tw.WriteLine(item.comments[j]);
					}
				}
				// Each pair is followed by a blank line; GetIniPair skips blank lines, so the file
				// can be read back in.
				tw.WriteLine(item.name + "=" + item.value);
				tw.WriteLine("");
			}
			tw.Close();
			// The executable name without its four-character ".exe" suffix is used as the window
			// class name; a zero handle means the program isn't running and no restart is offered.
			IntPtr Hwnd = FindWindow(iContactExe.Substring(0, iContactExe.Length - 4), null);
			if (Hwnd.ToInt32() != 0)
			{
				DialogResult result = MessageBox.Show(msgRestartContacts, 
					msgRestartContactsHdr, 
					MessageBoxButtons.YesNo, 
					MessageBoxIcon.Question, 
					MessageBoxDefaultButton.Button1);
				if (result == DialogResult.Yes)
				{
					// Find the control(s) and close them.
					DestroyWindow(Hwnd);
					// The program is started again from the program directory; a start failure is
					// shown in a message box instead of propagating to the caller.
					try
					{
						System.Diagnostics.Process.Start(programPath + @"\" + iContactExe, "");
					}
					catch(Exception e)
					{
						MessageBox.Show(e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Called when form closing
		/// </summary>
		public void OnClosing()
		{
			// Saving on Yes goes through SaveSettings, so it can also lead to the restart
			// question.
			DialogResult result = MessageBox.Show(msgSaveOnExit, 
				msgSaveOnExitHdr, 
				MessageBoxButtons.YesNo, 
				MessageBoxIcon.Question, 
				MessageBoxDefaultButton.Button1);
			if (result == DialogResult.Yes)
			{
				SaveSettings();
			}
		}
	#endregion
		#region Private methods
		/// <summary>
		/// Retrieves value of given field name.
		/// </summary>
		/// <returns>String value</returns>
		private string GetFieldValue(string fieldName)
		{
			// Case-insensitive lookup that returns the first matching entry's value, or "" when
			// none matches. Unlike the MyField overload it never adds an entry; ReadLanguage uses
			// it before any fields exist.
			string fieldNameLower = fieldName.ToLower();
			IEnumerator i = this.settingsMap.GetEnumerator();
			while (i.MoveNext())
			{
				SettingsMapItem item = (SettingsMapItem)i.Current;
				if (item.name.ToLower().CompareTo(fieldNameLower) == 0)
				{
					return item.value;
				}
			}
			return "";
		}

		/// <summary>
		/// Retrieves value of given field name.
		/// </summary>
		/// <returns>String value.</returns>
		private string GetFieldValue(MyField field)
		{
			string fieldNameLower = field.name.ToLower();
			IEnumerator i = this.settingsMap.GetEnumerator();
			while (i.MoveNext())
			{
				SettingsMapItem item = (SettingsMapItem)i.Current;
				if (item.name.ToLower().CompareTo(fieldNameLower) == 0)
				{
					return item.value;
				}
			}
			// For value-bearing types with a name, a missing setting is created in section "main"
			// with the field's default, so it is written on the next save. Special and separator
			// fields get "" and add nothing.
			switch (field.type)
			{
				case(MyFieldType.ftText):
				case(MyFieldType.ftFileCombo):
				case(MyFieldType.ftIntCombo):
				case(MyFieldType.ftInt):
				case(MyFieldType.ftCheckbox):
				case(MyFieldType.ftFile):
					if (field.name.Length > 0)
					{
						// Create a settings map element if none is present
						SettingsMapItem item = new SettingsMapItem();
						item.name = field.name;
						item.section = "main";
						item.value = field.value;
						this.settingsMap.Add(item);
						return item.value;
					}
					break;
			}
			return "";
		}

		/// <summary>
		/// Returns expansion for given key.
		/// </summary>
		/// <returns>Expansion to key.</returns>
		private string Localize(string key, string defValue)
		{
			// Case-insensitive search of the language map; the first matching key wins, and
			// defValue is returned when no key matches.
			string keyLower = key.ToLower();
			IEnumerator i = languageMap.GetEnumerator();
			while (i.MoveNext())
			{
				LanguageMapItem item = (LanguageMapItem)i.Current;
				if (item.key.ToLower().CompareTo(keyLower) == 0)
				{
					return item.value;
				}
			}
			return defValue;
		}

		/// <summary>
		/// Retrieves value of control corresponding to given field name.
		/// </summary>
		/// <returns>String value, or defValue when no control has that name.</returns>
		private string GetGuiFieldValue(string fieldName, string defValue)
		{
			// Linear search of controlMap by field name. Each field type's control is turned into
			// the same string form the settings file stores.
			IEnumerator i = this.controlMap.GetEnumerator();
			while (i.MoveNext())
			{
				ControlMapItem item = (ControlMapItem)(i.Current);
				if (item.control != null && item.field != null)
				{
					// Like the map lookups, names match whatever their case.
					if (item.field.name.ToLower().CompareTo(fieldName.ToLower()) == 0)
					{
						switch (item.field.type)
						{
							case(MyFieldType.ftText):
								return ((TextBox)item.control).Text;
							case(MyFieldType.ftFileCombo):
								if (((ComboBox)item.control).SelectedItem != null)
								{
									return ((ComboBox)item.control).SelectedItem.ToString();
								}
								return "";
							case(MyFieldType.ftIntCombo):
								// Gives the index as text, so "-1" when nothing is selected.
								return ((ComboBox)item.control).SelectedIndex.ToString();
							case(MyFieldType.ftInt):
								return ((TextBox)item.control).Text;
							case(MyFieldType.ftCheckbox):
								// Checkboxes are stored as "1" or "0"; CreateCheckboxField treats
								// only "1" as checked.
								if (((CheckBox)item.control).Checked == true)
								{
									return "1";
								}
								else
								{
									return "0";
								}
							case(MyFieldType.ftFile):
								return ((TextBox)item.control).Text;
							// Separators, including the About tab entries, have no value, so the
							// search continues and can end with defValue.
							default:
								break;
						}
					}
				}
			}
			return defValue;
		}

		/// <summary>
		/// Reads all settings from the settings.ini file.
		/// </summary>
		private void ReadSettings()
		{
			// Only a missing file is turned into this message; other I/O errors reach the caller
			// unchanged.
			this.settingsMap = new ArrayList();
			TextReader data = null;
			try
			{
				 data = new StreamReader(programPath + @"\" + iniFile);
			}
			catch (FileNotFoundException)
			{
				throw new Exception("Unable to open " + programPath + @"\" + iniFile);
			}
			int lineNo = 0;
			// Each call to GetIniPair fills this buffer; a copy is stored so later reads don't
			// overwrite stored entries.
			SettingsMapItem item = new SettingsMapItem();
			try
			{
				while (GetIniPair(item, data, ref lineNo))
				{
					settingsMap.Add(new SettingsMapItem(item));
				}
			}
			finally
			{
				data.Close();
			}
		}

		/// <summary>
		/// Retrieve single name-value pair from settings.ini.
		/// </summary>
		/// <returns><value>true</value> on success, <value>false</value> otherwise.</returns>
		private bool GetIniPair(SettingsMapItem item, TextReader data, ref int lineNo)
		{
			// Reads until one name=value pair is found, collecting comment lines on the way and
			// updating currentSection at each header. The section state persists between calls, so
			// later pairs inherit the last header seen.
			item.comments = new ArrayList();
			string line;
			while ((line = data.ReadLine()) != null)
			{
				lineNo++;
				if (line.Length > 0)
				{
					if (line.StartsWith("["))
					{
						// it's a section
						this.currentSection = line.Substring(1, line.Length - 2);
					}
					else if (line.StartsWith(@"//") || line.StartsWith(";"))
					{
						// it's commment
						item.comments.Add(line);
					}
					else
					{
						// Only the first '=' splits, so a value may contain '=' itself.
						string[] temp = line.Split(new char[1]{'='}, 2);
						// A non-comment line without '=' stops the whole read with the 1-based
						// line number in the message.
						if (temp.Length < 2)
						{
							throw new Exception("Error reading the " + iniFile + 
								" at line " + lineNo + ": " + line);
						}
						else
						{
							item.section = currentSection;
							item.name = temp[0];
							item.value = temp[1];
							return true;
						}
					}
				}
			}
			// At end of file, comment lines that came after the last pair are not stored.
			return false;
		}

		/// <summary>
		/// Reads language expansion from the selected language file.
		/// </summary>
		private void ReadLanguage()
		{
			// The language name comes from the "language" setting; an empty or missing value
			// selects "english", giving a path of programPath\Lang\english.clng.
			string lng = GetFieldValue("language");
			if (lng == "")
			{
				lng = "english";
			}
			string fileName = programPath + @"\" + lngPrefix + lng + lngExt;
			TextReader data = null;
			try
			{
				data = new StreamReader(fileName);
			}
			catch (FileNotFoundException)
			{
				// If the chosen language file is missing, english is tried once; if that file is
				// missing as well, construction fails.
				lng = "english";
				fileName = programPath + @"\" + lngPrefix + lng + lngExt;
				try
				{
					data = new StreamReader(fileName);
				}
				catch (FileNotFoundException)
				{
					throw new Exception("Unable to open " + fileName);
				}
			}
			languageMap = new ArrayList();
			int lineNo = 0;
			LanguageMapItem item = new LanguageMapItem();
			try
			{
				while (GetLngPair(item, data, fileName, ref lineNo))
				{
					languageMap.Add(new LanguageMapItem(item));
				}
			}
			finally
			{
				data.Close();
			}
		}

		/// <summary>
		/// Retrieve single name-value pair from language file.
		/// </summary>
		/// <returns><value>true</value> on success, <value>false</value> otherwise.</returns>
		private bool GetLngPair(LanguageMapItem item, TextReader data, string fileName, ref int lineNo)
		{
			string line;
			while ((line = data.ReadLine()) != null)
			{
				lineNo++;
				if (line.Length > 0
					&& !line.StartsWith(@"//") 
					&& !line.StartsWith(";"))
				{
					// Unlike GetPair, any key is accepted, so the language file is a flat list of
					// key=value lines read until end of file.
					string[] temp = line.Split(new char[1]{'='}, 2);
					if (temp.Length < 2)
					{
						throw new Exception("Error reading the " + fileName + 
							" at line " + lineNo + ": " + line);
					}
					else
					{
						item.key = temp[0];
						item.value = temp[1];
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Constructs controls.
		/// </summary>
		private void CreateFields()
		{
			// cfg.dat is a sequence of records: Field=type, Name=, Label=, then the keys that type
			// needs, in that exact order. Each field becomes one row on the current tab, and y
			// tracks the next free vertical position on that tab.
			TextReader data = null;
			try
			{
				 data = new StreamReader(programPath + @"\" + cfgFile);
			}
			catch (FileNotFoundException)
			{
				throw new Exception("Unable to open " + programPath + @"\" + cfgFile);
			}
			// The tab control fills the form, so layout widths computed from form.Width apply
			// inside each page.
			TabControl tabs = new TabControl();
			tabs.Width = form.Width;
			tabs.Height = form.Height;
			form.Controls.Add(tabs);
			TabPage tab = null;
			this.controlMap = new ArrayList();
			int lineNo = 0;
			MyFieldType type = MyFieldType.ftUnknown;
			int y = nMarginTop;
			// End of file during the Field= read ends the loop normally; a line with another key
			// there throws from GetPair.
			while (GetPair("Field", ref type, data, cfgFile, ref lineNo))
			{
				MyField field = null;
				switch (type)
				{
					case MyFieldType.ftSpecial:
						field = new MySpecialField();
						break;
					case MyFieldType.ftText:
						field = new MyTextField();
						break;
					case MyFieldType.ftFileCombo:
						field = new MyFileComboField();
						break;
					case MyFieldType.ftIntCombo:
						field = new MyIntComboField();
						break;
					case MyFieldType.ftInt:
						field = new MyIntField();
						break;
					case MyFieldType.ftCheckbox:
						field = new MyCheckboxField();
						break;
					case MyFieldType.ftFile:
						field = new MyFileField();
						break;
					case MyFieldType.ftSeparator:
						field = new MySeparatorField();
						break;
				}
				// Reached for ftUnknown, so a misspelled type stops loading with its line number.
				if (field == null)
				{
					throw new Exception("Unknown type in " + cfgFile + " at line " + lineNo + ": " + (int)type);
				}
				field.type = type;
				// End of file before Name or Label ends loading without error; the half-read
				// record is dropped.
				if (!GetPair("Name", ref field.name, data, cfgFile, ref lineNo) ||
					!GetPair("Label", ref field.label, data, cfgFile, ref lineNo))
				{
					break;
				}
				// The field name is the language key for its label, and the cfg.dat label is only
				// the fallback.
				field.label = Localize(field.name, field.label);
				// Special fields consume no more keys and create no control.
				if (field.type == MyFieldType.ftSpecial)
				{
					ProcessSpecialField(field);
					continue;
				}

				// Help text uses the key name + "_Help"; an empty result means no [?] button. The
				// value lookup can add a settings entry.
				field.help = Localize(field.name + "_Help", "");
				field.value = GetFieldValue(field);

				ControlMapItem item = new ControlMapItem();
				item.field = field;
				// field->length, field->values, field->max
				switch (field.type)
				{
					case MyFieldType.ftText:
						// When the type-specific key is missing at end of file, no control is
						// created, so the item is neither shown nor added to controlMap.
						if (GetPair("Length", ref ((MyTextField)field).length, data, cfgFile, ref lineNo))
						{
							CreateTextField(item);
						}
						break;
					case MyFieldType.ftFileCombo:
						if (GetPair("Filter", ref ((MyFileComboField)field).filter, data, cfgFile, ref lineNo))
						{
							CreateFileComboField(item);
						}
						break;
					case MyFieldType.ftIntCombo:
							string sLabels = null;
						// Values are ';'-separated labels, each localized by its own text; for
						// example "Off;On" gives indexes 0 and 1.
						if (GetPair("Values", ref sLabels, data, cfgFile, ref lineNo))
						{
							string[] labels = sLabels.Split(new char[1]{';'});
							if (labels.Length == 0)
							{
								throw new Exception("Empty values of " + field.name + " in " + cfgFile + 
									" at line " + lineNo + ": " + sLabels);
							}
							((MyIntComboField)field).values = new ArrayList(labels.Length);
							for (int i=0; i<labels.Length; i++)
							{
								((MyIntComboField)field).values.Add(Localize(labels[i], labels[i]));
							}
							CreateIntComboField(item);
						}
						break;
					case MyFieldType.ftInt:
						if (GetPair("Min", ref ((MyIntField)field).min, data, cfgFile, ref lineNo) &&
							GetPair("Max", ref ((MyIntField)field).max, data, cfgFile, ref lineNo))
						{
							CreateIntField(item);
						}
						break;
					case MyFieldType.ftCheckbox:
						CreateCheckboxField(item);
						break;
					case MyFieldType.ftFile:
						if (GetPair("Filter", ref ((MyFileField)field).filter, data, cfgFile, ref lineNo))
						{
							CreateFileField(item);
						}
						break;
					case MyFieldType.ftSeparator:
						CreateSeparatorField(item);
						// A separator closes the current tab page and opens a new one titled with
						// its label; the separator label itself becomes the first row of the new
						// tab.
						if (item.control != null)
						{
							if (tab != null)
							{
								tab.ResumeLayout(false);
							}
							tab = new TabPage();
							tab.SuspendLayout();
							tab.AutoScroll = true;
							tab.Text = item.field.label;
							tabs.TabPages.Add(tab);
							y = nMarginTop;
						}
						break;
				}
				// Fields that come before any separator go into a tab named "General".
				if (item.control != null)
				{
					if (tab == null)
					{
						tab = new TabPage();
						tab.SuspendLayout();
						tab.AutoScroll = true;
						tab.Text = "General";
						tabs.TabPages.Add(tab);
						y = nMarginTop;
					}
					controlMap.Add(item);
					if (item.label != null)
					{
						tab.Controls.Add(item.label);
					}
					if (item.help != null)
					{
						tab.Controls.Add(item.help);
					}
					if (item.control != null)
					{
						tab.Controls.Add(item.control);
					}
					if (item.extra != null)
					{
						tab.Controls.Add(item.extra);
					}
					// AlignItem moves y down past this row so the next row is placed below it.
					AlignItem(item, ref y);
				}
			}
			if (tab != null)
			{
				tab.ResumeLayout(false);
			}
			data.Close();
			// The check runs before AddAbout adds its entries, so a cfg.dat with no usable field
			// still fails.
			if (controlMap.Count == 0)
			{
				throw new Exception("No valid data found in " + cfgFile + ", please check its contents");
			}
			// The About tab is added last, so it is always the final tab.
			AddAbout(tabs);
		}

		/// <summary>
		/// Adds About tab
		/// </summary>
		private void AddAbout(TabControl tabs)
		{
			// The tab is titled "?" and holds two bold lines built like separators; they go into
			// controlMap but yield no value in GetGuiFieldValue.
			TabPage tab = new TabPage();
			tab.Text = "?";
			tabs.TabPages.Add(tab);
			int y = nMarginTop;
			ControlMapItem item = new ControlMapItem();
			item.field = new MySeparatorField();
			item.field.name = "About";
			item.field.type = MyFieldType.ftSeparator;
			item.field.label = msgAbout;
			CreateSeparatorField(item);
			if (item.control != null)
			{
				tab.Controls.Add(item.control);
			}
			this.controlMap.Add(item);
			AlignItem(item, ref y);

			item = new ControlMapItem();
			item.field = new MySeparatorField();
			item.field.name = "Version";
			item.field.type = MyFieldType.ftSeparator;
			item.field.label = msgVersion;
			CreateSeparatorField(item);
			if (item.control != null)
			{
				tab.Controls.Add(item.control);
			}
			this.controlMap.Add(item);
			AlignItem(item, ref y);
		}

		/// <summary>
		/// Retrieve single name-value pair from data file.
		/// </summary>
		/// <returns><value>true</value> on success, <value>false</value> otherwise.</returns>
		private bool GetPair(string name, ref string value, TextReader data, string file, ref int lineNo)
		{
			// Skips blank and comment lines, then requires the next line to be name=value with a
			// case-insensitive key match. Any other line throws, which makes the key order in
			// cfg.dat strict. Returns false only at end of file.
			string line;
			while ((line = data.ReadLine()) != null)
			{
				lineNo++;
				if (line.Length > 0
					&& !line.StartsWith(@"//") 
					&& !line.StartsWith(";"))
				{
					string[] temp = line.Split(new char[1]{'='}, 2);
					if (temp.Length < 2 ||
						temp[0].ToLower().CompareTo(name.ToLower()) != 0)
					{
						throw new Exception("Error reading the " + file + 
							" at line " + lineNo + ": " + line);
					}
					else
					{
						value = temp[1];
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Retrieve single name-value pair from data file.
		/// </summary>
		/// <returns><value>true</value> on success, <value>false</value> otherwise.</returns>
		private bool GetPair(string name, ref int value, TextReader data, string file, ref int lineNo)
		{
			// Parses the value with int.Parse; a non-numeric value throws with the key and line
			// number.
			string temp = "";
			if (GetPair(name, ref temp, data, file, ref lineNo))
			{
				try
				{
					value = int.Parse(temp);
					return true;
				}
				catch (Exception)
				{
					throw new Exception("Error value for " + name + 
						" in " + file + " at line " + lineNo + ": " + temp);
				}
			}
			return false;
		}

		/// <summary>
		/// Retrieve single name-value pair from data file.
		/// </summary>
		/// <returns><value>true</value> on success, <value>false</value> otherwise.</returns>
		private bool GetPair(string name, ref MyFieldType value, TextReader data, string file, ref int lineNo)
		{
			// Maps type names case-insensitively; any other text becomes ftUnknown and still
			// returns true, leaving the rejection to CreateFields.
			string temp = "";
			if (GetPair(name, ref temp, data, file, ref lineNo))
			{
				string svalue = temp.ToLower();
				if (svalue.CompareTo("special") == 0)
				{
					value = MyFieldType.ftSpecial;
				}
				else if (svalue.CompareTo("text") == 0)
				{
					value = MyFieldType.ftText;
				}
				else if (svalue.CompareTo("filecombo") == 0)
				{
					value = MyFieldType.ftFileCombo;
				}
				else if (svalue.CompareTo("intcombo") == 0)
				{
					value = MyFieldType.ftIntCombo;
				}
				else if (svalue.CompareTo("int") == 0)
				{
					value = MyFieldType.ftInt;
				}
				else if (svalue.CompareTo("checkbox") == 0)
				{
					value = MyFieldType.ftCheckbox;
				}
				else if (svalue.CompareTo("file") == 0)
				{
					value = MyFieldType.ftFile;
				}
				else if (svalue.CompareTo("separator") == 0)
				{
					value = MyFieldType.ftSeparator;
				}
				else
				{
					value = MyFieldType.ftUnknown;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Processes special field. Such as form title.
		/// </summary>
		private void ProcessSpecialField(MyField field)
		{
			// Matches the field name case-insensitively and uses the localized label either as the
			// form title, as a replacement for one of the static message texts, or as the new text
			// of a menu item.
			if (field.name.ToLower().CompareTo("formtitle") == 0)
			{
				this.form.Text = field.label;
			}
			else if (field.name.ToLower().CompareTo("helphdr") == 0)
			{
				msgHelpHdr = field.label;
			}
			else if (field.name.ToLower().CompareTo("wrongint") == 0)
			{
				msgWrongInt = field.label;
			}
			else if (field.name.ToLower().CompareTo("wronginthdr") == 0)
			{
				msgWrongIntHdr = field.label;
			}
			else if (field.name.ToLower().CompareTo("wrongintrange") == 0)
			{
				msgWrongIntRange = field.label;
			}
			else if (field.name.ToLower().CompareTo("wrongintrangehdr") == 0)
			{
				msgWrongIntRangeHdr = field.label;
			}
			else if (field.name.ToLower().CompareTo("saveonexit") == 0)
			{
				msgSaveOnExit = field.label;
			}
			else if (field.name.ToLower().CompareTo("saveonexithdr") == 0)
			{
				msgSaveOnExitHdr = field.label;
			}
			else if (field.name.ToLower().CompareTo("restartcontacts") == 0)
			{
				msgRestartContacts = field.label;
			}
			else if (field.name.ToLower().CompareTo("restartcontactshdr") == 0)
			{
				msgRestartContactsHdr = field.label;
			}
			else if (field.name.ToLower().CompareTo("about") == 0)
			{
				msgAbout = field.label;
			}
			else if (field.name.ToLower().CompareTo("okbutton") == 0)
			{
				// Only the first top-level menu item whose current text is "ok", in any case, is
				// renamed.
				IEnumerator i = this.form.Menu.MenuItems.GetEnumerator();
				while (i.MoveNext())
				{
					MenuItem item = (MenuItem)i.Current;
					if (item != null && item.Text.ToLower().CompareTo("ok") == 0)
					{
						item.Text = field.label; 
						break;
					}
				}
			}
			else if (field.name.ToLower().CompareTo("cancelbutton") == 0)
			{
				IEnumerator i = this.form.Menu.MenuItems.GetEnumerator();
				while (i.MoveNext())
				{
					MenuItem item = (MenuItem)i.Current;
					if (item != null && item.Text.ToLower().CompareTo("cancel") == 0)
					{
						item.Text = field.label; 
						break;
					}
				}
			}
		}

		/// <summary>
		/// Align single item to GUI
		/// </summary>
		/// <returns>New position of y.</returns>
		private void AlignItem(ControlMapItem item, ref int y)
		{
			// Checkboxes and separators carry their own text and start near the left edge; other
			// controls start after the label column.
			int labelLeft = 0;
			int labelHeight = AlignLabel(item.label, item.control, y);
			if (item.field.type == MyFieldType.ftCheckbox || 
				item.field.type == MyFieldType.ftSeparator)
			{
				labelLeft = 10;
			}
			else
			{
				labelLeft = nMinLabelWidth;
			}
			AlignControl(item.control, y, labelLeft, labelHeight);
			// Example: a label wrapped to 48 pixels next to an 18-pixel control advances y by 48;
			// a 16-pixel label next to it advances y by 18 + nItemSpacing = 21.
			if (labelHeight > item.control.Height)
			{
				y += labelHeight;
			}
			else
			{
				y += item.control.Height + nItemSpacing;
			}

			// For file fields the text box gives up room equal to the help column width, and the
			// "..." button takes that room at the same top and height.
			if (item.extra != null && 
				item.field.type == MyFieldType.ftFile)
			{
				item.control.Width -= nHelpButtonWidth;
				item.extra.Left = item.control.Right;
				item.extra.Width = nHelpButtonWidth;
				item.extra.Top = item.control.Top;
				item.extra.Height = item.control.Height;
			}

			AlignHelpButton(item.help, item.control.Top, item.control.Height);
		}

		/// <summary>
		/// Align single label to GUI.
		/// </summary>
		/// <returns>Label height</returns>
		private int AlignLabel(Control label, Control control, int y)
		{
			// Measures the text, sets the label's height and position in the fixed left column,
			// and returns the height so AlignItem can lay out the row.
			if (label == null)
			{
				return 0;
			}
			Graphics g = form.CreateGraphics();
			SizeF size = g.MeasureString(label.Text, label.Font);
			int width = (int)(size.Width) + 5;
			label.Height = (int)(size.Height) + 3;
			g.Dispose();
			// Wider text gets extra lines: a 250-pixel label with nMinLabelWidth 102 gets
			// 250/102+1 = 3 times its one-line height, for example 3*16 = 48.
			if (width > nMinLabelWidth)
			{
				label.Top = y;
				label.Height = (width / nMinLabelWidth + 1) * label.Height;
			}
			else
			{
				// A single-line label is centred on the control's height at this point, which is
				// still its default height, since AlignControl sets it afterwards.
				label.Top = y + (control.Height - label.Height) / 2;
			}
			label.Left = nMarginLeft;
			label.Width = nMinLabelWidth;
			return label.Height;
		}

		/// <summary>
		/// Align single help button to GUI.
		/// </summary>
		private void AlignHelpButton(Control helpButton, int controlTop, int controlHeight)
		{
			// Puts the [?] button in the right-hand column, lined up with the control's top and
			// height.
			if (helpButton == null)
			{
				return;
			}
			helpButton.Top = controlTop;
			helpButton.Left = form.Width - nMarginRight - nHelpButtonWidth;
			helpButton.Width = nHelpButtonWidth;
			helpButton.Height = controlHeight;
		}

		/// <summary>
		/// Align single control to GUI.
		/// </summary>
		private void AlignControl(Control control, int y, int left, int labelHeight)
		{
			// Centres the control vertically when the label is taller, then stretches it from its
			// left edge to the help column.
			if (control == null)
			{
				return;
			}
			control.Top = y;
			if (labelHeight > control.Height)
			{
				control.Top += (labelHeight - control.Height) / 2;
			}
			// Example: with nMinLabelWidth 102 the control starts at 2+102 = 104; checkboxes and
			// separators start at 2+10 = 12.
			control.Left = nMarginLeft + left;
			control.Width = form.Width - nMarginRight - nHelpButtonWidth - control.Left;
			Graphics g = form.CreateGraphics();
			SizeF size = g.MeasureString("?", control.Font);
			// Height is one line of text in the control's font plus 5 pixels.
			control.Height = (int)(size.Height) + 5;
			g.Dispose();
		}

		/// <summary>
		/// Creates label control.
		/// </summary>
		private Control CreateLabel(string text)
		{
			Label label = new Label();
			label.Text = text;
			// Right alignment keeps label text next to its control in the column to the right.
			label.TextAlign = ContentAlignment.TopRight;
			return label;
		}

		/// <summary>
		/// Creates [?] button control.
		/// </summary>
		private Control CreateHelpButton(MyField field)
		{
			// No help text means no button; Tag carries the field so the click handler can find
			// its text.
			if (field == null || field.help.Length == 0)
			{
				return null;
			}
			Button button = new Button();
			button.Text = "?";
			button.Tag = field;
			button.Click += new EventHandler(this.HelpButton_Click);
			return button;
		}

		/// <summary>
		/// Help button click event handler.
		/// </summary>
		private void HelpButton_Click(object sender, EventArgs e)
		{
			// Shows the field's help text with the header that a "helphdr" special field can
			// replace.
			Button button = (Button)sender;
			if (button == null)
			{
				return;
			}
			MyField field = (MyField)button.Tag;
			if (field == null)
			{
				return;
			}
			if (field.help.Length > 0)
			{
				MessageBox.Show(field.help, msgHelpHdr, MessageBoxButtons.OK, 
					MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
			}
		}
	#endregion

		#region Controls Factories.
		/// <summary>
		/// Constructs text field.
		/// </summary>
		private void CreateTextField(ControlMapItem item)
		{
			MyTextField field = (MyTextField)item.field;
			item.label = CreateLabel(field.label);
			item.help = CreateHelpButton(field);
			TextBox control = new TextBox();
			// Limits typing to the Length= value from cfg.dat.
			control.MaxLength = field.length;
			control.Text = field.value;
			item.control = control;
		}

		/// <summary>
		/// Constructs file dropdown list control.
		/// </summary>
		private void CreateFileComboField(ControlMapItem item)
		{
			MyFileComboField field = (MyFileComboField)(item.field);
			item.label = CreateLabel(field.label);
			item.help = CreateHelpButton(field);
			// Fills the list with matching files from the program directory and selects the one
			// whose name matches the stored value, ignoring case.
			string fileSelectedLower = field.value.ToLower();
			int index = -1;
			ComboBox combo = new ComboBox();
			// add all files
			DirectoryInfo dir = new DirectoryInfo(programPath);
			FileInfo[] files = dir.GetFiles(field.filter);
			IEnumerator i = files.GetEnumerator();
			while (i.MoveNext())
			{
				FileInfo file = (FileInfo)i.Current;
				// Cuts the name at the first occurrence of its extension, so "german.clng" is
				// listed as "german".
				string name = file.Name.Substring(0, file.Name.IndexOf(file.Extension));
				int nameIndex = combo.Items.Add(name);
				if (name.ToLower().CompareTo(fileSelectedLower) == 0)
				{
					index = nameIndex;
				}
			}
			// With no match the index is -1, nothing is selected, and the GUI value then reads as
			// "".
			combo.SelectedIndex = index;
			item.control = combo;
		}

		/// <summary>
		/// Constructs numeric index dropdown list control.
		/// </summary>
		private void CreateIntComboField(ControlMapItem item)
		{
			MyIntComboField field = (MyIntComboField)(item.field);
			item.label = CreateLabel(field.label);
			item.help = CreateHelpButton(field);
			ComboBox combo = new ComboBox();
			IEnumerator i = field.values.GetEnumerator();
			while (i.MoveNext())
			{
				string value = (string)i.Current;
				combo.Items.Add(value);
			}
			try
			{
				// A stored value that isn't a number or is out of range is ignored, leaving
				// nothing selected.
				combo.SelectedIndex = int.Parse(field.value);
			}
			catch (Exception) {}
			item.control = combo;
		}

		/// <summary>
		/// Constructs numeric index text box control.
		/// </summary>
		private void CreateIntField(ControlMapItem item)
		{
			MyIntField field = (MyIntField)(item.field);
			item.label = CreateLabel(field.label);
			item.help = CreateHelpButton(field);
			TextBox control = new TextBox();
			control.Text = field.value;
			// The handler checks the text on every change, so each keystroke can show a warning.
			control.TextChanged += new EventHandler(intFieldChangedEventHandler);
			item.control = control;
		}

		/// <summary>
		/// Integer fiels value changed event handler.
		/// </summary>
		private void intFieldChangedEventHandler(object sender, EventArgs e)
		{
			// Finds the map item for the edited box to get its bounds. Empty text is not checked,
			// so clearing the box is silent.
			TextBox textBox = (TextBox)sender;
			IEnumerator i = this.controlMap.GetEnumerator();
			while (i.MoveNext())
			{
				ControlMapItem item = (ControlMapItem)(i.Current);
				if (item.control == textBox)
				{
					if (textBox.Text.Length > 0)
					{
						try
						{
							int value = int.Parse(textBox.Text);
							MyIntField field = (MyIntField)(item.field);
							// Example with Min=1, Max=10: typing "15" gives no warning after "1",
							// but shows the range message after "15". The text is kept either way.
							if (value < field.min || value > field.max)
							{
								MessageBox.Show(string.Format(msgWrongIntRange, field.min, field.max), 
									msgWrongIntRangeHdr, 
									MessageBoxButtons.OK, 
									MessageBoxIcon.Exclamation, 
									MessageBoxDefaultButton.Button1);
							}
						}
						catch (Exception)
						{
							MessageBox.Show(msgWrongInt, 
								msgWrongIntHdr, 
								MessageBoxButtons.OK, 
								MessageBoxIcon.Exclamation, 
								MessageBoxDefaultButton.Button1);
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Constructs checkbox control.
		/// </summary>
		private void CreateCheckboxField(ControlMapItem item)
		{
			MyCheckboxField field = (MyCheckboxField)(item.field);
			item.help = CreateHelpButton(field);
			CheckBox checkbox = new CheckBox();
			checkbox.Text = field.label;
			// Only a value that parses to 1 checks the box; "0", "" or non-numeric text leave it
			// unchecked.
			try {checkbox.Checked = (int.Parse(field.value) == 1);} catch (Exception) {}
			item.control = checkbox;
		}

		/// <summary>
		/// Constructs file selection and file name box control.
		/// </summary>
		private void CreateFileField(ControlMapItem item)
		{
			MyFileField field = (MyFileField)(item.field);
			item.label = CreateLabel(field.label);
			item.help = CreateHelpButton(field);
			TextBox control = new TextBox();
			control.Text = field.value;
			item.control = control;
			// The "..." button holds the whole map item in Tag so its handler can write the chosen
			// path into the text box.
			Button button = new Button();
			button.Text = "...";
			button.Tag = item;
			button.Click += new EventHandler(this.FileButton_Click);
			item.extra = button;
		}

		/// <summary>
		/// FileButton click event handler.
		/// </summary>
		private void FileButton_Click(object sender, EventArgs e)
		{
			Button button = (Button)sender;
			if (button == null)
			{
				return;
			}
			ControlMapItem item = (ControlMapItem)button.Tag;
			if (item == null)
			{
				return;
			}
			// The chosen file's full path replaces the text box content; cancelling the dialog
			// leaves it unchanged.
			if (item.field.type == MyFieldType.ftFile)
			{
				MyFileField field = (MyFileField)(item.field);
				OpenFileDialog dialog = new OpenFileDialog();
				dialog.Filter = field.filter;
				dialog.FilterIndex = 1;
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					item.control.Text = dialog.FileName;
				}
				return;
			}
		}

		/// <summary>
		/// Constructs separator label control.
		/// </summary>
		private void CreateSeparatorField(ControlMapItem item)
		{
			MySeparatorField field = (MySeparatorField)(item.field);
			Label label = new Label();
			label.Text = field.label;
			label.TextAlign = ContentAlignment.TopLeft;
			// A bold, dark blue label sets separator rows and the About lines apart from ordinary
			// field labels.
			label.Font = new Font(label.Font.Name, label.Font.Size, FontStyle.Bold);
			label.ForeColor = Color.DarkBlue;
			item.control = label;
		}
		#endregion
	}
}
