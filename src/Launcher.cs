/*
 * A Windows Forms launcher window lets the user point to a game copy (an ISO or a folder with
 * default.xex), apply a translation patch, import DLC content, set graphics options and start the
 * game through Core.Xenia. The constructor builds every control at fixed coordinates and fills it
 * from the loaded Settings. It also links a rendering-profile combo to the separate graphics
 * controls: picking a preset rewrites them, and editing any of them switches the profile to
 * Custom. Long operations run as async handlers wrapped in SetBusy, which disables the inputs and
 * raises a flag that blocks closing. CaptureSettings copies the controls back into Settings before
 * a launch and before Core.Save on close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class Launcher : Form {
    private Settings settings; private TextBox path; private ComboBox profile, effect, language;
    private ComboBox resolution, scale, aa; private CheckBox fullscreen, fxaa, dither;
    /// <summary>
    /// The busy flag is written only by SetBusy and read by FormClosing, which cancels the close
    /// while an operation is running. The colour fields are shared by the LabelAt, ButtonAt and
    /// ComboAt helpers.
    /// </summary>
    private Label status, gameTitle, graphicsTitle, profileTitle, effectTitle, hint, footer; private Button choose, translate, dlc, play, logs; private Color ink=Color.FromArgb(238,241,246), muted=Color.FromArgb(153,163,178), panel=Color.FromArgb(25,30,40), orange=Color.FromArgb(239,116,32); private bool busy;
    /// <summary>
    /// The icon and background image are optional. A missing or unreadable file throws, the
    /// exception is swallowed, and the form keeps its defaults.
    /// </summary>
    public Launcher(){settings=Core.Load();Text="Naruto · Rise of a Ninja | PC Port Beta 1";ClientSize=new Size(1240,760);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(14,18,25);ForeColor=ink;Font=new Font("Segoe UI",10);AutoScaleMode=AutoScaleMode.Font;FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;try{Icon=new Icon(Path.Combine(Core.App,"Naruto.ico"));}catch{}try{BackgroundImage=Image.FromFile(Path.Combine(Core.App,"Naruto-background.png"));BackgroundImageLayout=ImageLayout.Stretch;}catch{}
        // The stored language index is clamped to 0..1. A saved value of 5 selects English (1),
        // and -3 selects Portuguese (0).
        var top=new Panel{Bounds=new Rectangle(420,0,820,98),BackColor=panel};Controls.Add(top);var title=LabelAt(top,"NARUTO: RISE OF A NINJA",28,18,600,38,24,orange);title.Font=new Font("Segoe UI",24,FontStyle.Bold);LabelAt(top,"PC PORT  ·  BETA 1",30,60,480,25,10,ink);language=ComboAt(top,645,60,152,new[]{"Português (BR)","English"});language.SelectedIndex=Math.Max(0,Math.Min(1,settings.Language));
        var game=new Panel{Bounds=new Rectangle(442,115,776,215),BackColor=panel};Controls.Add(game);gameTitle=LabelAt(game,"",16,8,650,30,13,ink);hint=LabelAt(game,"",16,39,735,30,9,muted);path=new TextBox{Bounds=new Rectangle(16,78,550,29),Text=settings.Game,BackColor=Color.FromArgb(14,18,25),ForeColor=ink,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Segoe UI",10)};game.Controls.Add(path);choose=ButtonAt(game,"",580,76,180,33);translate=ButtonAt(game,"",16,124,362,38);dlc=ButtonAt(game,"",396,124,364,38);status=LabelAt(game,"",16,177,742,30,9,muted);
        var gfx=new Panel{Bounds=new Rectangle(442,345,776,254),BackColor=panel};Controls.Add(gfx);graphicsTitle=LabelAt(gfx,"",16,8,450,27,13,ink);profileTitle=LabelAt(gfx,"",16,43,230,22,9,muted);
        // Profile starts at High (3), but apply() at the end of the constructor replaces this with
        // a profile inferred from the loaded controls.
        profile=ComboAt(gfx,16,68,230,new[]{"Baixa · 720p / Low","Equilibrado · 900p / Balanced","Qualidade · 1080p / Quality","Alta · 1440p / High","Ultra · 4K","Personalizado / Custom"});profile.SelectedIndex=3;
        // The saved size is matched as the text "WxH". A size that is not listed, such as
        // 1366x768, falls back to index 0, which is 1280x720.
        LabelAt(gfx,"Resolução da janela / Window size",270,43,245,22,9,muted);resolution=ComboAt(gfx,270,68,230,new[]{"1280x720","1600x900","1920x1080","2560x1440","3840x2160"});int ri=resolution.Items.IndexOf(settings.Width+"x"+settings.Height);resolution.SelectedIndex=ri<0?0:ri;
        // Scale is stored 1-based and clamped. A saved 4 shows as 3x, and 0 shows as 1x.
        LabelAt(gfx,"Escala interna / Internal scale",524,43,238,22,9,muted);scale=ComboAt(gfx,524,68,230,new[]{"1x","2x","3x"});scale.SelectedIndex=Math.Max(0,Math.Min(2,settings.Scale-1));
        // Any AA string other than "none" or "fxaa_extreme" is shown as plain FXAA.
        LabelAt(gfx,"Anti-aliasing",16,111,230,22,9,muted);aa=ComboAt(gfx,16,136,230,new[]{"Desativado / Off","FXAA","FXAA extremo / Extreme"});aa.SelectedIndex=settings.AA=="none"?0:(settings.AA=="fxaa_extreme"?2:1);
        effectTitle=LabelAt(gfx,"",270,111,230,22,9,muted);effect=ComboAt(gfx,270,136,230,new[]{"Bilinear","CAS","FSR"});effect.SelectedIndex=settings.Effect=="cas"?1:(settings.Effect=="fsr"?2:0);
        // The fxaa checkbox is not added to any container. It holds the loaded settings.Fxaa
        // value, and CaptureSettings writes that value back.
        fullscreen=new CheckBox{Text="Tela cheia / Fullscreen",Bounds=new Rectangle(524,134,240,28),Checked=settings.Fullscreen,ForeColor=ink};gfx.Controls.Add(fullscreen);dither=new CheckBox{Text="Dithering",Bounds=new Rectangle(16,188,200,28),Checked=settings.Dither,ForeColor=ink};gfx.Controls.Add(dither);fxaa=new CheckBox{Checked=settings.Fxaa};LabelAt(gfx,"Resolução da janela ≠ escala interna",270,190,490,26,9,muted);
        play=ButtonAt(this,"",442,617,520,56,true);logs=ButtonAt(this,"",978,617,240,56);footer=LabelAt(this,"",442,687,776,23,9,muted);
        // This flag stops the handlers from feeding back into each other. Setting the controls
        // from a profile fires their change handlers, which would otherwise flip the profile back
        // to Custom.
        bool changingProfile=false;
        // A preset is inferred only at 1x scale with dithering on. Low (0) needs 720p, AA off and
        // Bilinear. Other presets need FXAA and FSR and take their index from the resolution. For
        // example, 1920x1080 (index 2) with FXAA and FSR gives Quality (2). 720p with FXAA and FSR
        // gives Custom (5), like every other combination.
        Action apply=delegate{if(changingProfile)return;changingProfile=true;try{int p=5;if(scale.SelectedIndex==0&&dither.Checked){if(resolution.SelectedIndex==0&&aa.SelectedIndex==0&&effect.SelectedIndex==0)p=0;else if(resolution.SelectedIndex>=1&&aa.SelectedIndex==1&&effect.SelectedIndex==2)p=resolution.SelectedIndex;}profile.SelectedIndex=p;}finally{changingProfile=false;}};
        // The preset index is copied straight into the resolution combo because the two lists line
        // up, from 720p to 4K. Low also turns AA off and selects Bilinear; every other preset uses
        // FXAA and FSR. Choosing Custom changes none of the controls.
        language.SelectedIndexChanged+=delegate{RefreshText();};profile.SelectedIndexChanged+=delegate{if(changingProfile||profile.SelectedIndex==5)return;changingProfile=true;try{resolution.SelectedIndex=profile.SelectedIndex;scale.SelectedIndex=0;aa.SelectedIndex=profile.SelectedIndex==0?0:1;effect.SelectedIndex=profile.SelectedIndex==0?0:2;dither.Checked=true;}finally{changingProfile=false;}};
        // A manual change to any graphics control marks the profile as Custom. apply() then runs
        // once, so settings that match a preset display that preset.
        foreach(ComboBox c in new[]{resolution,scale,aa,effect})c.SelectedIndexChanged+=delegate{if(!changingProfile)profile.SelectedIndex=5;};dither.CheckedChanged+=delegate{if(!changingProfile)profile.SelectedIndex=5;};apply();
        // The logs button creates the data folder first so Explorer has an existing folder to
        // open. Closing is refused while busy; otherwise the current controls are captured and
        // saved.
        choose.Click+=async delegate{await PickGame();};translate.Click+=async delegate{await Translate();};dlc.Click+=async delegate{await ImportDlc();};play.Click+=async delegate{await Play();};logs.Click+=delegate{Directory.CreateDirectory(Core.Home);Process.Start("explorer.exe",Core.Quote(Core.Home));};FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;return;}CaptureSettings();Core.Save(settings);};RefreshText();}
    /// <summary>
    /// English is chosen only when the language combo is at index 1; any other index gives
    /// Portuguese.
    /// </summary>
    string T(string pt,string en){return language.SelectedIndex==1?en:pt;}
    Label LabelAt(Control p,string text,int x,int y,int w,int h,int size,Color color){var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=color,BackColor=Color.Transparent,Font=new Font("Segoe UI",size,FontStyle.Regular)};p.Controls.Add(l);return l;}
    Button ButtonAt(Control p,string text,int x,int y,int w,int h,bool hot=false){var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,h),FlatStyle=FlatStyle.Flat,BackColor=hot?orange:Color.FromArgb(37,44,57),ForeColor=hot?Color.FromArgb(18,22,30):ink,Font=new Font("Segoe UI",10,FontStyle.Bold),Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;p.Controls.Add(b);return b;}
    /// <summary>
    /// DropDownList restricts the selection to the listed items, and index 0 is selected at
    /// creation. This keeps the resolution Text parseable in CaptureSettings.
    /// </summary>
    ComboBox ComboAt(Control p,int x,int y,int w,string[] items){var c=new ComboBox{Location=new Point(x,y),Size=new Size(w,30),DropDownStyle=ComboBoxStyle.DropDownList,BackColor=panel,ForeColor=ink,Font=new Font("Segoe UI",11)};c.Items.AddRange(items);c.SelectedIndex=0;p.Controls.Add(c);return c;}
    /// <summary>
    /// This also resets the status line to the ready text, so switching language replaces any
    /// message that was showing.
    /// </summary>
    void RefreshText(){gameTitle.Text=T("01   Sua cópia do jogo","01   Your game copy");hint.Text=T("Selecione default.xex, cole a pasta extraída ou importe sua ISO.","Select default.xex, paste your extracted folder or import your ISO.");choose.Text=T("Selecionar ISO / XEX","Select ISO / XEX");translate.Text=T("Aplicar tradução PT-BR","Apply PT-BR translation");dlc.Text=T("Importar suas DLCs","Import your DLCs");graphicsTitle.Text=T("02   Gráficos","02   Graphics");profileTitle.Text=T("Perfil de renderização","Rendering profile");effectTitle.Text=T("Filtro de apresentação","Presentation filter");play.Text=T("INICIAR JOGO   →","START GAME   →");logs.Text=T("Abrir dados e logs","Open data and logs");footer.Text=T("Projeto comunitário não oficial  ·  Seus saves ficam separados da instalação","Unofficial community project  ·  Your saves are stored outside the installation");status.Text=T("Pronto para configurar.","Ready to configure.");}
    /// <summary>
    /// Returns null when the dialog is cancelled.
    /// </summary>
    string Pick(string text){using(var dialog=new FolderBrowserDialog{Description=text,ShowNewFolderButton=true})return dialog.ShowDialog(this)==DialogResult.OK?dialog.SelectedPath:null;}
    void Fail(Exception e){MessageBox.Show(this,e.Message,"Naruto PC Port",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    /// <summary>
    /// Width and height come from splitting the resolution text on 'x', so "2560x1440" gives 2560
    /// and 1440. Scale is written back as the index plus one.
    /// </summary>
    void CaptureSettings(){settings.Game=path.Text;settings.Scale=scale.SelectedIndex+1;string[] r=resolution.Text.Split('x');settings.Width=int.Parse(r[0]);settings.Height=int.Parse(r[1]);settings.Fullscreen=fullscreen.Checked;settings.AA=aa.SelectedIndex==0?"none":(aa.SelectedIndex==2?"fxaa_extreme":"fxaa");settings.Effect=effect.SelectedIndex==1?"cas":(effect.SelectedIndex==2?"fsr":"bilinear");settings.Fxaa=fxaa.Checked;settings.Dither=dither.Checked;settings.Language=language.SelectedIndex;}
    /// <summary>
    /// For a .xex file, the in-place option is offered only when its folder is named "game" and
    /// holds default.xex. The tree is copied unless the destination's full path equals the source,
    /// compared without case. PrepareXex then runs against the Cache folder. Cancelling the
    /// destination dialog returns through finally, which re-enables the controls. Any other
    /// extension goes to ISO extraction.
    /// </summary>
    async Task PickGame(){using(var open=new OpenFileDialog{Filter="Xbox 360 ISO (*.iso)|*.iso|Naruto XEX|default.xex|All files|*.*",Title=T("Escolha a ISO ou default.xex","Choose your ISO or default.xex")}){if(open.ShowDialog(this)!=DialogResult.OK)return;string selected=open.FileName;if(string.Equals(Path.GetExtension(selected),".xex",StringComparison.OrdinalIgnoreCase)){SetBusy(true,T("Preparando o jogo...","Preparing game..."));try{string cache=Path.Combine(Core.Home,"Cache");string source=Path.GetDirectoryName(selected);bool inGameFolder=string.Equals(Path.GetFileName(source),"game",StringComparison.OrdinalIgnoreCase)&&File.Exists(Path.Combine(source,"default.xex"));string dest=Destination(inGameFolder,source);if(dest==null)return;if(!string.Equals(Path.GetFullPath(dest),Path.GetFullPath(source),StringComparison.OrdinalIgnoreCase)){var copyProgress=new Progress<string>(message=>status.Text=message);await Task.Run(()=>Core.InstallTree(source,dest,copyProgress));}SetBusy(true,T("Instalando o ambiente de leitura Xbox 360...","Installing the Xbox 360 read environment..."));await Core.PrepareXex(dest,cache);path.Text=dest;status.Text=T("Jogo pronto.","Game ready.");MessageBox.Show(this,T("Instalação concluída.","Installation complete."),Text);}catch(Exception e){Fail(e);}finally{SetBusy(false,status.Text);}}else await ImportIsoFile(selected);}}
    /// <summary>
    /// The logs button is not in this list, so it stays usable while busy.
    /// </summary>
    void SetBusy(bool b,string message){busy=b;foreach(Control c in new Control[]{choose,translate,dlc,play,profile,effect,fxaa,dither,language,resolution,scale,aa,fullscreen,path})c.Enabled=!b;status.Text=message;Cursor=b?Cursors.WaitCursor:Cursors.Default;}
    /// <summary>
    /// Returns null on cancel and the existing folder when "keep" is chosen. Otherwise it returns
    /// the port's game folder, or the browsed folder plus "game". A non-empty target throws
    /// IOException, which the caller's catch shows, and nothing is copied.
    /// </summary>
    string Destination(bool inGameFolder,string existing){using(var f=new Form{Text=T("Onde instalar o jogo?","Where to install the game?"),ClientSize=new Size(580,270),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){var keep=new RadioButton{Text=T("Usar pasta atual, sem copiar","Use current folder without copying"),Bounds=new Rectangle(20,20,530,30),Enabled=inGameFolder,Checked=inGameFolder};var root=new RadioButton{Text=T("Instalar na pasta game do port","Install into the port's game folder"),Bounds=new Rectangle(20,65,530,30),Checked=!inGameFolder};var other=new RadioButton{Text=T("Escolher outro destino","Choose another destination"),Bounds=new Rectangle(20,110,530,30)};var location=new TextBox{Bounds=new Rectangle(20,154,435,26),ReadOnly=true,Text=Path.Combine(Core.App,"game")};var browse=new Button{Text=T("Pasta…","Browse…"),Bounds=new Rectangle(465,152,95,30)};browse.Click+=delegate{string p=Pick(T("Escolha onde criar a pasta game","Choose where to create the game folder"));if(p!=null){other.Checked=true;location.Text=Path.Combine(p,"game");}};var ok=new Button{Text=T("Continuar","Continue"),DialogResult=DialogResult.OK,Bounds=new Rectangle(330,214,110,35)};var cancel=new Button{Text=T("Cancelar","Cancel"),DialogResult=DialogResult.Cancel,Bounds=new Rectangle(450,214,110,35)};f.Controls.AddRange(new Control[]{keep,root,other,location,browse,ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;if(f.ShowDialog(this)!=DialogResult.OK)return null;if(keep.Checked)return existing;string d=root.Checked?Path.Combine(Core.App,"game"):location.Text;if(Directory.Exists(d)&&Directory.GetFileSystemEntries(d).Length>0)throw new IOException(T("A pasta game já contém arquivos. Escolha outro destino; nada foi substituído.","The game folder contains files. Choose another destination; nothing was replaced."));return d;}}
    /// <summary>
    /// Each run gets its own log file, named to the second. A nonzero exit code from the PowerShell
    /// script throws with the log path in the message.
    /// </summary>
    async Task Patch(string script,string args){Directory.CreateDirectory(Path.Combine(Core.Home,"Logs"));string log=Path.Combine(Core.Home,"Logs","patch-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log");int code=await Core.Run("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File "+Core.Quote(script)+" "+args,log);if(code!=0)throw new Exception(T("Falha no patch. Veja o log: ","Patch failed. See log: ")+log);}
    /// <summary>
    /// Core.Latest supplies the patch file. A null result stops the process before any script runs.
    /// The game path is passed first, then -PatchPath.
    /// </summary>
    async Task Translate(){SetBusy(true,T("Aplicando patch de tradução...","Applying translation patch..."));try{var patch=Core.Latest("TranslationPatch_*.xdelta");if(patch==null)throw new Exception(T("Arquivo de patch não encontrado.","Patch file not found."));await Patch(Core.AppFile("Patch PT-BR.ps1"),Core.Quote(path.Text)+" -PatchPath "+Core.Quote(patch));status.Text=T("Patch aplicado.","Patch applied.");}catch(Exception e){Fail(e);}finally{SetBusy(false,status.Text);}}
    /// <summary>
    /// Shows an ISO picker and passes the chosen file to ImportIsoFile; cancelling does nothing.
    /// </summary>
    async Task ImportIso(){using(var open=new OpenFileDialog{Filter="Xbox 360 ISO (*.iso)|*.iso|All files|*.*",Title=T("Escolha a ISO do jogo","Choose the game ISO")}){if(open.ShowDialog(this)==DialogResult.OK)await ImportIsoFile(open.FileName);}}
    /// <summary>
    /// The window is hidden during the launch, so Play rethrows its errors to here. The window is
    /// then shown again and the error is passed on to the caller.
    /// </summary>
    public async Task StartDirect(){Hide();try{await Play();Close();}catch{Opacity=1;Show();WindowState=FormWindowState.Normal;throw;}}
    /// <summary>
    /// The ISO is extracted into Home/ExtractedGame. The game path becomes that folder if
    /// default.xex sits at its top, or its "game" subfolder otherwise. The Progress object is
    /// created on the UI thread, so status updates from the worker are posted back to it.
    /// </summary>
    async Task ImportIsoFile(string input){SetBusy(true,T("Extraindo ISO... aguarde sem fechar.","Extracting ISO... please keep the app open."));try{string outDir=Path.Combine(Core.Home,"ExtractedGame");string log=Path.Combine(Core.Home,"iso-extract.log");var progress=new Progress<string>(message=>status.Text=message);await Task.Run(()=>XboxIso.Extract(input,outDir,log,progress));path.Text=File.Exists(Path.Combine(outDir,"default.xex"))?outDir:Path.Combine(outDir,"game");status.Text=T("ISO importada.","ISO imported.");MessageBox.Show(this,T("ISO importada com sucesso.","ISO imported successfully."),Text);}catch(Exception e){Fail(e);}finally{SetBusy(false,status.Text);}}
    /// <summary>
    /// DLC ids are 16-character subfolders that have a matching .header file under
    /// Headers/00000002. Each one is copied into Storage/&lt;folderName&gt;/00000002/&lt;id&gt;. An
    /// existing header is kept as a timestamped backup before it is overwritten. The count includes
    /// only ids that were actually copied.
    /// </summary>
    async Task ImportDlc(){SetBusy(true,T("Importando DLCs...","Importing DLCs..."));try{string data;string folderName=Core.ContentFolder(path.Text,out data);string headers=Path.Combine(data,"Headers","00000002");var ids=Directory.Exists(data)?new DirectoryInfo(data).GetDirectories().Where(d=>d.Name.Length==16&&File.Exists(Path.Combine(headers,d.Name+".header"))).Select(d=>d.Name).ToArray():new string[0];if(ids.Length==0)throw new FileNotFoundException(T("Conteúdo oficial não encontrado na pasta escolhida.","Official DLC was not found in the selected data folder."));string dstTitle=Path.Combine(Core.Home,"Storage",folderName);int count=0;await Task.Run(()=>{foreach(string id in ids){string src=Path.Combine(data,id);string h=Path.Combine(headers,id+".header");if(!Directory.Exists(src))continue;if(!File.Exists(h))throw new Exception("Header missing: "+id);Core.CopyTree(src,Path.Combine(dstTitle,"00000002",id));Directory.CreateDirectory(Path.Combine(dstTitle,"Headers","00000002"));string dh=Path.Combine(dstTitle,"Headers","00000002",id+".header");if(File.Exists(dh))File.Copy(dh,dh+".backup-"+DateTime.Now.ToString("yyyyMMddHHmmss"));File.Copy(h,dh,true);count++;}});status.Text=T(count+" DLC(s) importada(s).",count+" DLC(s) imported.");MessageBox.Show(this,count+T(" DLC(s) importada(s).", " DLC(s) imported."),Text);}catch(Exception e){Fail(e);}finally{SetBusy(false,status.Text);}}
    /// <summary>
    /// Each graphics argument is quoted and followed by a space, and the guest path comes last. The
    /// poll runs every 250 ms and reapplies the icon every 20 ticks (5 s). Tick errors are
    /// swallowed because the process can exit between checks. The wait runs off the UI thread so
    /// the form keeps painting. An error is shown, and rethrown to the caller while the form is hidden.
    /// </summary>
    async Task Play(){CaptureSettings();SetBusy(true,T("Preparando lançamento gráfico...","Preparing graphics launch..."));try{await LauncherPreparation.PreparePlay(path.Text,settings,AppDomain.CurrentDomain.BaseDirectory,Core.Home,st=>status.Text=st,T("Renderização supersampled ativada para evitar tela preta.","Supersampled rendering enabled to avoid a black screen."),message=>MessageBox.Show(this,message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning));var start=new ProcessStartInfo{FileName=Core.Xenia,WorkingDirectory=Core.App,UseShellExecute=false};foreach(string arg in GraphicsProfile.GraphicsArgs(settings))start.Arguments+=Core.Quote(arg)+" ";start.Arguments+=Core.Quote(Core.ToGuest(path.Text));status.Text=T("Jogo aberto. Esta janela será fechada.","Game opened. This window will close.");var p=Process.Start(start);Icon gameIcon=Icon;var shortcut=new GameWindowIcon.FullscreenShortcut();int iconTicks=0;var poll=new System.Windows.Forms.Timer();poll.Interval=250;poll.Tick+=delegate{try{if(!p.HasExited){shortcut.Tick(p.Id);if(iconTicks++%20==0)GameWindowIcon.Apply(p.Id,gameIcon);}}catch{}};poll.Start();GameWindowIcon.Apply(p.Id,gameIcon);await Task.Run(()=>p.WaitForExit());poll.Stop();}catch(Exception e){Fail(e);if(!Visible)throw;}finally{SetBusy(false,T("Aguardando encerramento do jogo.","Waiting for the game to close."));}}
}
