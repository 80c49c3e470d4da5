/*
 * The program starts here: the first start parameter picks a command, and that command either
 * opens the administration window, shows the start parameters, opens the README, shows the current
 * user's SID, creates signatures, refreshes users from Active Directory or lists Outlook accounts.
 * Theme holds the shared colours and the factory methods for labels, buttons, layouts and grids,
 * so the windows look alike; Card is a white panel with a drawn border. UserEditorForm edits a
 * copy of one user's data in grouped text boxes. It hands back a new copy only after that copy
 * passes validation. Any failed command ends in a message box and a non-zero exit code.
 */
using System.Runtime.Versioning; using System.Security.Principal; using EasySignature.Core;
using EasySignature.Windows;
namespace EasySignature.App;
/// <summary>
/// ParseCommand matches these member names against the start parameter, case ignored, so renaming a
/// member changes the parameter that is accepted.
/// </summary>
enum ApplicationCommand { Manage, Help, OnlineHelp, CurrentUser, Run, RefreshDirectory, CheckOutlook }
static class Theme {
 /// <summary>
 /// Accent fills primary buttons, AccentLight is used for hover and grid selection, and Canvas
 /// serves as both the window background and the background of disabled buttons.
 /// </summary>
 internal static readonly Color Ink=Color.FromArgb(28,43,56), Muted=Color.FromArgb(99,116,128), Canvas=Color.FromArgb(244,247,247), Line=Color.FromArgb(221,229,230), Accent=Color.FromArgb(0,113,104), AccentLight=Color.FromArgb(225,243,238), Warning=Color.FromArgb(133,82,14);
 /// <summary>
 /// UseMnemonic is off, so an ampersand in user data is shown as written and does not become an
 /// access key underline.
 /// </summary>
 internal static Label Label(string text,float size=10,bool bold=false,Color?color=null)=>new(){Text=text,AutoSize=true,ForeColor=color??Ink,Font=new("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=new(0,0,0,10),UseMnemonic=false};
 /// <summary>
 /// Flat buttons with UseVisualStyleBackColor off keep the colours set here, so the EnabledChanged
 /// handler restyles them. A disabled button gets Canvas, Muted text and a Line border; enabling it
 /// restores the primary or plain colours.
 /// </summary>
 internal static Button Button(string text,EventHandler action,bool primary=false){var b=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(112,42),Padding=new(16,8,16,8),Margin=new(0,0,12,10),FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Color.White,ForeColor=primary?Color.White:Ink,Cursor=Cursors.Hand,UseVisualStyleBackColor=false};b.FlatAppearance.BorderColor=primary?Accent:Line;b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(0,91,85):AccentLight;b.EnabledChanged+=(_,_)=>{b.BackColor=b.Enabled?(primary?Accent:Color.White):Canvas;b.ForeColor=b.Enabled?(primary?Color.White:Ink):Muted;b.FlatAppearance.BorderColor=b.Enabled&&primary?Accent:Line;};b.Click+=action;return b;}
 /// <summary>
 /// The margins are set after the controls are added, and they replace each control's own margin:
 /// labels get 12 on top and inputs get 8. Any other control, such as a button, keeps the margin it
 /// came with.
 /// </summary>
 internal static FlowLayoutPanel Flow(params Control[] controls){var p=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Margin=Padding.Empty};p.Controls.AddRange(controls);foreach(var c in controls)if(c is Label)c.Margin=new(0,12,10,10);else if(c is ComboBox or TextBox)c.Margin=new(0,8,12,10);return p;}
 /// <summary>
 /// Each tuple becomes one row in argument order, and the new row's index is the row-style count
 /// just after adding. For example, (title, Absolute, 45) gives a fixed 45-pixel row, while
 /// (scroller, Percent, 100) takes the rest of the height. With AutoSize, the height value is
 /// ignored.
 /// </summary>
 internal static TableLayoutPanel Stack(params(Control control,SizeType size,float height)[] rows){var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=rows.Length,Margin=Padding.Empty,BackColor=Color.Transparent};p.ColumnStyles.Add(new(SizeType.Percent,100));foreach(var row in rows){p.RowStyles.Add(new(row.size,row.height));p.Controls.Add(row.control,0,p.RowStyles.Count-1);}return p;}
 /// <summary>
 /// AutoGenerateColumns is off, so callers must add the columns themselves. A read-only grid hides
 /// row headers, blocks adding and deleting rows and selects whole rows; an editable grid selects
 /// single cells.
 /// </summary>
 internal static DataGridView Grid(bool readOnly)=>new(){Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AutoGenerateColumns=false,AllowUserToAddRows=!readOnly,AllowUserToDeleteRows=!readOnly,ReadOnly=readOnly,RowHeadersVisible=!readOnly,SelectionMode=readOnly?DataGridViewSelectionMode.FullRowSelect:DataGridViewSelectionMode.CellSelect,MultiSelect=true,EnableHeadersVisualStyles=false,GridColor=Line,ColumnHeadersHeight=42,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing,RowTemplate={Height=38},AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None,Margin=Padding.Empty,ClipboardCopyMode=DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,DefaultCellStyle={Font=new("Segoe UI",10),ForeColor=Ink,SelectionBackColor=AccentLight,SelectionForeColor=Ink,Padding=new(8,0,8,0)},AlternatingRowsDefaultCellStyle={BackColor=Color.FromArgb(248,250,250)},ColumnHeadersDefaultCellStyle={BackColor=Color.FromArgb(239,244,244),ForeColor=Muted,Font=new("Segoe UI",9,FontStyle.Bold),Padding=new(8,0,8,0)}};
}
/// <summary>
/// The rectangle is drawn at Width-1 and Height-1, so its right and bottom edges stay inside the
/// panel.
/// </summary>
sealed class Card:Panel{internal Card(){BackColor=Color.White;Padding=new(24);Dock=DockStyle.Fill;Margin=new(0,0,0,16);DoubleBuffered=true;}protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using var pen=new Pen(Theme.Line);e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);}}
/// <summary>
/// inputs maps each property name to its text box, and edited holds the working copy. EditedUser
/// hands out a fresh copy on each read, so a caller cannot change the form's state. validate
/// returns an error text or null.
/// </summary>
public sealed class UserEditorForm:Form{readonly Dictionary<string,TextBox>inputs=new();readonly Func<UserSignatureData,string?>? validate;readonly Label error=Theme.Label("",9,color:Color.FromArgb(159,52,45));UserSignatureData edited;public UserSignatureData EditedUser=>edited.Copy();
/// <summary>
/// The source is copied first, so the caller's object stays unchanged if the dialog is cancelled.
/// </summary>
public UserEditorForm(UserSignatureData source,bool isNew,Func<UserSignatureData,string?>? validate=null){edited=source.Copy();this.validate=validate;Text=isNew?"Benutzer anlegen":"Benutzer bearbeiten";Font=new("Segoe UI",10);ForeColor=Theme.Ink;BackColor=Theme.Canvas;AutoScaleDimensions=new(96,96);AutoScaleMode=AutoScaleMode.Dpi;Size=new(960,810);MinimumSize=new(790,650);StartPosition=FormStartPosition.CenterParent;MinimizeBox=false;ShowInTaskbar=false;Padding=new(24);
 var table=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Top,ColumnCount=2,RowCount=2,Margin=Padding.Empty,Padding=Padding.Empty};table.ColumnStyles.Add(new(SizeType.Percent,50));table.ColumnStyles.Add(new(SizeType.Percent,50));table.RowStyles.Add(new(SizeType.AutoSize));table.RowStyles.Add(new(SizeType.AutoSize));
 // Every name here must match exactly one PropertyName in UserFields.All, because Group uses
 // Single and throws on no match or on several.
 table.Controls.Add(Group("Identität",new[]{"Sid","DisplayName","Title","FirstName","LastName"}),0,0);table.Controls.Add(Group("Kontakt",new[]{"EmailAddress","PhoneNumber","MobileNumber","FaxNumber"}),1,0);table.Controls.Add(Group("Organisation",new[]{"Company","Department","Position"}),0,1);table.Controls.Add(Group("Ort",new[]{"PostalCode","City","State","Country"}),1,1);
 // The groups scroll inside this panel when the window is smaller than the 2×2 table.
 var scroller=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Margin=Padding.Empty};scroller.Controls.Add(table);
 // The accept button sets no DialogResult; only AcceptInput sets OK, after validation. So neither
 // the button nor Enter closes the dialog while the input is invalid.
 var accept=Theme.Button("Übernehmen",(_,_)=>AcceptInput(),true);accept.Name="AcceptUser";var cancel=Theme.Button("Abbrechen",(_,_)=>DialogResult=DialogResult.Cancel);cancel.DialogResult=DialogResult.Cancel;Controls.Add(Theme.Stack((Theme.Label(isNew?"Neuer Benutzer":"Benutzerdaten bearbeiten",20,true),SizeType.Absolute,45),(Theme.Label("SID und Loginname sind Pflichtfelder. Übernommene Änderungen anschließend mit „Benutzer speichern“ sichern.",9,false,Theme.Muted),SizeType.Absolute,43),(scroller,SizeType.Percent,100),(error,SizeType.Absolute,40),(Theme.Flow(accept,cancel),SizeType.AutoSize,0f)));AcceptButton=accept;CancelButton=cancel;}
/// <summary>
/// RowCount++ returns the old count, which becomes the new row's index, and each row is 46 pixels
/// high next to a 118-pixel caption column. Sid and DisplayName get " *" as required fields.
/// inputs.Add throws if a property is listed in two groups.
/// </summary>
Control Group(string caption,string[] properties){var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Margin=Padding.Empty,Padding=new(0,8,0,4)};panel.ColumnStyles.Add(new(SizeType.Absolute,118));panel.ColumnStyles.Add(new(SizeType.Percent,100));foreach(var property in properties){var field=UserFields.All.Single(f=>f.PropertyName==property);var label=Theme.Label(field.Caption+(property is "Sid"or"DisplayName"?" *":""),9,true);label.AutoSize=false;label.Dock=DockStyle.Fill;label.TextAlign=ContentAlignment.MiddleLeft;label.Margin=new(0,0,10,10);var input=new TextBox{Text=field.Read(edited),Name=property,AccessibleName=field.Caption,Dock=DockStyle.Fill,Margin=new(0,6,0,10)};inputs.Add(property,input);int row=panel.RowCount++;panel.RowStyles.Add(new(SizeType.Absolute,46));panel.Controls.Add(label,0,row);panel.Controls.Add(input,1,row);}return new GroupBox{Text=caption,AutoSize=true,Dock=DockStyle.Top,ForeColor=Theme.Ink,Padding=new(16,14,16,10),Margin=new(0,0,14,14),Controls={panel}};}
 /// <summary>
 /// A fresh user is built from every entry in UserFields.All, so each field needs a text box in one
 /// of the groups. The SecurityIdentifier constructor rejects text that is not a SID. Only these
 /// three exception types are caught and shown under the fields, and edited is replaced only after
 /// every check has passed.
 /// </summary>
 void AcceptInput(){try{var user=new UserSignatureData();foreach(var field in UserFields.All)field.Write(user,inputs[field.PropertyName].Text);UserFields.Validate(new[]{user},int.MaxValue);_=new SecurityIdentifier(user.Sid);SafePaths.ValidateName(user.DisplayName);var duplicate=validate?.Invoke(user);if(duplicate!=null)throw new InvalidDataException(duplicate);edited=user;DialogResult=DialogResult.OK;}catch(Exception exception)when(exception is InvalidDataException or ArgumentException or InvalidOperationException){error.Text=exception.Message;}}}
/// <summary>
/// Start of the program. A start parameter names a command, such as /Run; without one the
/// administration window opens.
/// </summary>
static class Program{
 /// <summary>
 /// A failed command shows its message and ends the process with exit code 1; an unknown
 /// parameter shows the start parameters with a note and ends with 2.
 /// </summary>
 [STAThread]
 static int Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);var directory=AppDomain.CurrentDomain.BaseDirectory;var command=ParseCommand(args);
  // SignatureApplication is created inside the try, so a failure while loading also ends in a
  // message box and exit code 1.
  try{
   var application=new SignatureApplication(directory);
   switch(command){
    // ParseCommand casts to a nullable enum, so an unknown name gives null here and does not fall
    // back to Manage, the enum's default. Null occurs only with at least one argument, which makes
    // args[0] present.
    case null:ShowHelp(directory,args,$"Unbekannter Startparameter „{args[0]}“.");return 2;
    // Application.Run blocks until the main window closes.
    case ApplicationCommand.Manage:Application.Run(new MainForm(application,args));break;
    case ApplicationCommand.Help:ShowHelp(directory,args,null);break;
    case ApplicationCommand.OnlineHelp:OpenLink(Path.Combine(directory,"README.md"));break;
    // identity.User can be null; the exception thrown then is caught below and ends the process
    // with exit code 1.
    case ApplicationCommand.CurrentUser:{using var identity=WindowsIdentity.GetCurrent();var sid=identity.User?.Value??throw new InvalidOperationException("Die SID des aktuellen Benutzers ist nicht verfügbar.");Inform($"Angemeldeter Benutzer: {identity.Name}\nSID: {sid}\n\nDie SID in der Benutzerliste als SID eintragen.",MessageBoxIcon.Information);break;}
    // A run with no messages finishes silently. When there are messages, the created signature
    // names are listed above them as a warning.
    case ApplicationCommand.Run:{var result=application.Run();if(result.Messages.Count>0)Inform("Signaturen erstellt: "+string.Join(", ",result.SignatureNames)+"\n\n"+string.Join("\n",result.Messages),MessageBoxIcon.Warning);break;}
    // GetAwaiter().GetResult() blocks until the refresh ends and rethrows its exception unwrapped,
    // so the catch shows that exception's own message.
    case ApplicationCommand.RefreshDirectory:Inform($"{application.RefreshSelectedUsersAsync().GetAwaiter().GetResult()} Benutzer aus Active Directory aktualisiert.",MessageBoxIcon.Information);break;
    case ApplicationCommand.CheckOutlook:{using var form=new OutlookAccountsForm(application.CheckOutlook());form.ShowDialog();break;}
   }
   // Every known command that does not throw ends with exit code 0.
   return 0;
  }catch(Exception exception)when(exception is not OutOfMemoryException){Inform(exception.Message,MessageBoxIcon.Error);return 1;}
 }
 /// <summary>
 /// The first argument names the command, with or without a leading / or -, case ignored. No
 /// argument means Manage; an unknown name gives null.
 /// </summary>
 internal static ApplicationCommand? ParseCommand(IReadOnlyList<string> args){if(args.Count==0)return ApplicationCommand.Manage;var name=args[0].TrimStart('/','-');return Enum.GetValues(typeof(ApplicationCommand)).Cast<ApplicationCommand?>().FirstOrDefault(c=>c.ToString()!.Equals(name,StringComparison.OrdinalIgnoreCase));}
 /// <summary>
 /// Opens a file, folder or address with the system's handler.
 /// </summary>
 internal static void OpenLink(string target){using var _=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target){UseShellExecute=true});}
 /// <summary>
 /// All message boxes share this caption and have only an OK button.
 /// </summary>
 static void Inform(string message,MessageBoxIcon icon)=>MessageBox.Show(message,"EasySignature",MessageBoxButtons.OK,icon);
 /// <summary>
 /// The help window runs its own message loop. When a note is given, it sits above the page in the
 /// Warning colour in a row sized to fit it.
 /// </summary>
 static void ShowHelp(string directory,IReadOnlyList<string>args,string? note){using var form=new Form{Text="EasySignature · Startparameter",Font=new("Segoe UI",10),BackColor=Theme.Canvas,Size=new(900,640),StartPosition=FormStartPosition.CenterScreen,Padding=new(16)};var page=new StartParametersPage(directory,args);if(note is null)form.Controls.Add(page);else form.Controls.Add(Theme.Stack((Theme.Label(note,11,true,Theme.Warning),SizeType.AutoSize,0),(page,SizeType.Percent,100)));Application.Run(form);}
}
/// <summary>
/// The question asked before unsaved templates, settings or users are left behind.
/// </summary>
static class AppDialogs{
 /// <summary>
 /// The question is appended to the caller's message. Yes, No and Cancel let the caller save,
 /// discard or stay.
 /// </summary>
 internal static DialogResult Unsaved(IWin32Window owner,string message)=>MessageBox.Show(owner,message+"\n\nÄnderungen jetzt speichern?","Ungespeicherte Änderungen",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning);
}
