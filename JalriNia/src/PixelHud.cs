/*
 * Draws a pixel-styled overlay with header plates, a settings button, bottom distance readouts and
 * walk controls, and paints custom context-menu rows in the same palette. Draw lays out each part
 * from the view rectangle; SettingsBounds fixes the top-right button square, and the header and
 * ride status reserve space to its left. All drawing goes through InkPixels, which fills 1-pixel
 * rectangles and places each glyph on a fixed advance, so Measure and Fit predict drawn widths
 * exactly. Menu rows are drawn into an off-screen bitmap and copied to the target in one call.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
namespace JalriNia {
 internal sealed class PixelHud {
  /// <summary>
  /// Palette shared by the overlay and MenuRenderer; Panel carries its own alpha (244) so plates
  /// let a little of the scene show through.
  /// </summary>
  private static readonly Color Ink=Color.FromArgb(238,221,181),Mist=Color.FromArgb(185,212,195),Amber=Color.FromArgb(236,184,109),
   Moss=Color.FromArgb(119,165,132),Panel=Color.FromArgb(244,26,43,49),Dark=Color.FromArgb(18,30,38),
   Line=Color.FromArgb(74,106,106),LightEdge=Color.FromArgb(101,138,127);
  /// <summary>
  /// Set as a menu item's Tag; MenuRenderer ignores items whose Tag is not one of these, and
  /// PaintMenuRow picks icon and value text from it.
  /// </summary>
  internal enum MenuAction{Animal,EnvironmentVolume,FootstepVolume,Nearby,Topmost,Help,OnlineRoster,Version,SignOut,Exit,SaveProblem}
  const int Inset=6,Gap=4,ButtonSize=22,HeaderTop=5,HeaderHeight=22;
  private static readonly Color ReadoutInk=Color.FromArgb(225,224,235,225),ReadoutEdge=Color.FromArgb(145,13,25,33);
  /// <summary>
  /// Nothing is drawn unless the pointer hovers or the settings menu is open. The caller's Graphics
  /// is wrapped without ownership, so disposing the wrapper leaves it usable.
  /// </summary>
  public void Draw(Graphics target,Rectangle bounds,Pet pet,Route route,bool hover,bool settingsHovered=false,bool settingsPressed=false,
   int? onlineCount=null,bool settingsOpen=false,WalkControl control=WalkControl.None,int direction=0,double seconds=0,bool boardingBlocked=false){
   bool ride=route.RidingBetweenStops; if(!hover&&!settingsOpen)return;
   using(var p=new InkPixels(target,false)){
    // While riding, the ride status replaces the place header and appears only on hover; the
    // waiting badge is suppressed when boarding is blocked.
    if(ride){if(hover)DrawRideStatus(p,bounds,route.NextStopArrival);}
    else DrawHeader(p,bounds,WorldTerrain.Place(pet.X),!boardingBlocked&&route.WaitingAtStop(pet,direction));
    Rectangle settings=SettingsBounds(bounds);ButtonPlate(p,settings,settingsOpen,settingsHovered,settingsPressed);
    p.Mark(settings.X+Inset,settings.Y+Inset,settingsOpen?Amber:Ink,"....##....","..######..",".########.",".###..###.",
     "###....###","###....###",".###..###.",".########.","..######..","....##....");
    DrawReadouts(p,bounds,pet.X,onlineCount);
    // Walk controls give coordinates relative to the view and an ink value as an integer, which is
    // shifted by the view's top-left corner and converted to an ARGB colour.
    if(!settingsOpen&&!ride)WalkControls.Draw(bounds.Width,bounds.Height,control,direction,seconds,(x,y,w,h,ink)=>p.Rect(Color.FromArgb((int)ink),bounds.Left+x,bounds.Top+y,w,h));
   }
  }
  private static void DrawRideStatus(InkPixels p,Rectangle bounds,string arrival){
   int x=bounds.Left+Inset,y=bounds.Top+HeaderTop;
   // The 16 subtracted is the plate's padding, 8 on each side of the text. With a view at Left 0
   // and Width 300, the button's left edge is 272, x is 6, so lines may be 246 wide.
   int maximumWidth=SettingsBounds(bounds).Left-Gap-x-16;
   string message=arrival+"，"+Route.DisembarkHint;
   bool fitsOnOneLine=InkPixels.Measure(message)<=maximumWidth;
   // When the whole message is too wide, the arrival and the hint each get their own line,
   // truncated separately.
   string top=fitsOnOneLine?message:InkPixels.Fit(arrival+"，",maximumWidth),bottom=fitsOnOneLine?string.Empty:InkPixels.Fit(Route.DisembarkHint,maximumWidth);
   int width=16+Math.Max(InkPixels.Measure(top),InkPixels.Measure(bottom)),line=16;
   Plate(p,x,y,width,HeaderHeight+(bottom.Length==0?0:line));p.Text(top,x+8,y+4,Ink);
   if(bottom.Length!=0)p.Text(bottom,x+8,y+4+line,Ink);
  }
  private static void DrawHeader(InkPixels p,Rectangle bounds,string place,bool waiting){
   int x=bounds.Left+Inset,y=bounds.Top+HeaderTop;
   Rectangle settings=SettingsBounds(bounds);int available=settings.Left-Gap-x;
   // The waiting badge is fitted first, so the place name only gets what remains. The badge is 23
   // wider than its text: icon at 6, text at 17 and 6 trailing.
   string status=waiting?InkPixels.Fit("等待中…到站自动上车",available-23):string.Empty;
   int statusWidth=status.Length==0?0:23+InkPixels.Measure(status);
   // For example, with 260 available, the badge's 10 characters at 14 each give a 163-wide badge,
   // leaving 260-24-4-163 = 69 for the name. If nothing fits, the name plate is skipped and the
   // badge starts at x.
   place=InkPixels.Fit(place,available-24-(statusWidth==0?0:Gap+statusWidth));
   if(place.Length>0){
    int width=24+InkPixels.Measure(place);Plate(p,x,y,width,HeaderHeight);Leaf(p,x+6,y+8);p.Text(place,x+18,y+4,Ink);x+=width+Gap;
   }
   if(statusWidth==0)return;
   Plate(p,x,y,statusWidth,HeaderHeight);
   p.Mark(x+6,y+8,Amber,".....","..#..",".###.","..#..",".....");p.Text(status,x+17,y+4,Ink);
  }
  private static void Plate(InkPixels p,int x,int y,int w,int h){
   // Shadow offset by 2 pixels, then the fill, then one-pixel edges starting 2 in from each corner
   // so the corners look cut.
   p.Rect(Dark,x+2,y+2,w-2,h-1);p.Rect(Panel,x+1,y+1,w-2,h-2);
   p.Rect(LightEdge,x+2,y,w-4,1);p.Rect(Line,x+2,y+h-1,w-4,1);p.Rect(Line,x,y+2,1,h-4);p.Rect(Line,x+w-1,y+2,1,h-4);p.Rect(LightEdge,x+1,y+1,1,1);p.Rect(Line,x+w-2,y+h-2,1,1);
  }
  private static void Leaf(InkPixels p,int x,int y){
   p.Mark(x,y,Moss,"....##","...###","..###.",".###..",".##...","#.....");p.Rect(Ink,x+3,y+2,1,1);
  }
  internal static string FormatDistance(double worldPixels){//显示米不显示像素。1m=8像素，整数米，舍入向远离0
   // Rounds half away from zero, so 2.5 m shows "3m" and -2.5 m shows "-3m". The invariant culture
   // keeps digits and sign fixed regardless of locale.
   int m=(int)Math.Round(worldPixels/Route.WorldPixelsPerMeter,MidpointRounding.AwayFromZero);return m.ToString(CultureInfo.InvariantCulture)+"m";
  }
  private static void DrawReadouts(InkPixels p,Rectangle bounds,double playerX,int? onlineCount){
   double leftDistance,rightDistance;Route.StationDistances(playerX,out leftDistance,out rightDistance);
   string leftText=FormatDistance(leftDistance),rightText=FormatDistance(rightDistance);
   // Readouts sit 14 above the bottom inset, left one left-aligned and right one right-aligned.
   int y=bounds.Bottom-Inset-7-7;
   DrawReadout(p,leftText,bounds.Left+Inset,y);DrawReadout(p,rightText,bounds.Right-Inset-InkPixels.Measure(rightText),y);
   if(onlineCount!=null){
    string text="当前在线："+onlineCount.Value.ToString(CultureInfo.InvariantCulture);
    int center=bounds.Left+(bounds.Width-InkPixels.Measure(text))/2;
    int leftTextRight=bounds.Left+Inset+InkPixels.Measure(leftText),rightTextLeft=bounds.Right-Inset-InkPixels.Measure(rightText);
    // The centred online count stays on the distance line only if it keeps 4 pixels clear of both
    // readouts; otherwise it rises one 14-pixel line plus 4.
    bool sameLine=center>=leftTextRight+4&&center+InkPixels.Measure(text)<=rightTextLeft-4;
    DrawReadout(p,text,center,sameLine?y:y-14-4);
   }
  }
  private static void DrawReadout(InkPixels p,string text,int x,int y){
   // Two diagonal offset passes in the edge colour form an outline before the main ink.
   p.Text(text,x-1,y-1,ReadoutEdge);p.Text(text,x+1,y+1,ReadoutEdge);
   p.Text(text,x,y,ReadoutInk);
  }
  internal static Rectangle SettingsBounds(Rectangle view){
   return new Rectangle(view.Right-Inset-ButtonSize,view.Top+HeaderTop,ButtonSize,ButtonSize);
  }
  private static void ButtonPlate(InkPixels p,Rectangle box,bool active,bool pointer,bool pressed){
   int x=box.X,y=box.Y;Plate(p,x,y,box.Width,box.Height);
   // An open menu's amber tint takes priority over the hover or pressed tint.
   if(active||pointer||pressed)p.Rect(active?Color.FromArgb(221,167,108,60):Color.FromArgb(221,61,91,75),x+2,y+2,box.Width-4,box.Height-4);
   if(active){p.Rect(Amber,x+2,y,box.Width-4,1);p.Rect(Amber,x+5,y+box.Height-2,box.Width-10,1);}
  }
  internal sealed class MenuRenderer:ToolStripRenderer{
   /// <summary>
   /// Volumes and animal are read through callbacks at each paint, so rows always show current
   /// values.
   /// </summary>
   private readonly Func<SoundVolumes> volume;private readonly Func<AnimalKind> animal;
   public MenuRenderer(Func<SoundVolumes> volume,Func<AnimalKind> animal){this.volume=volume;this.animal=animal;}
   protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e){
    e.Graphics.Clear(Dark);
    using(var p=new InkPixels(e.Graphics,false)){
     p.Rect(Panel,2,2,e.ToolStrip.Width-4,e.ToolStrip.Height-4);p.Rect(LightEdge,4,0,e.ToolStrip.Width-8,2);
     p.Rect(Line,0,4,2,e.ToolStrip.Height-8);p.Rect(Line,e.ToolStrip.Width-2,4,2,e.ToolStrip.Height-8);
     p.Rect(Line,4,e.ToolStrip.Height-2,e.ToolStrip.Width-8,2);
    }
   }
   protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e){
    // Items without a MenuAction tag get no background; with item text also suppressed below, they
    // paint nothing.
    if(!(e.Item.Tag is MenuAction))return;MenuAction action=(MenuAction)e.Item.Tag;
    SoundVolumes levels=volume();
    // Non-volume rows also receive the environment level, but only the volume cases use it.
    int percent=action==MenuAction.FootstepVolume?levels.Footsteps:levels.Environment;
    PaintMenuRow(e.Graphics,new Rectangle(Point.Empty,e.Item.Size),action,e.Item.Selected&&e.Item.Enabled,percent,e.Item.Enabled,animal(),e.Item.Text,e.Item is ToolStripMenuItem&&((ToolStripMenuItem)e.Item).Checked);
   }
   /// <summary>
   /// Left empty so the default text rendering does not draw over the labels PaintMenuRow draws
   /// itself.
   /// </summary>
   protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e){}
   internal static void PaintMenuRow(Graphics target,Rectangle area,MenuAction action,bool selected,int volume,bool available,AnimalKind animal,string text,bool checkedItem=false){
    // The bitmap's Graphics is owned by the wrapper and released before the frame is copied to the
    // target.
    using(Bitmap frame=new Bitmap(area.Width,area.Height)){using(var p=new InkPixels(Graphics.FromImage(frame),true)){//画进位图，一次性贴回
    int w=frame.Width,h=frame.Height;
    if(selected){
     p.Rect(Color.FromArgb(49,73,70),1,1,w-2,h-2);
     // Selection adds a 2-wide amber bar, Gap/2, on the left edge.
     p.Rect(LightEdge,2,1,w-4,1);p.Rect(Amber,1,5,Gap/2,h-10);
    }
    // Disabled rows draw their label in the edge colour; Version and SaveProblem use their own
    // colours instead.
    Color ink=available?Ink:Line;
    switch(action){
    case MenuAction.Animal:
     p.Mark(10,7,Amber,"#....#","##..##","######",".#..#.",".####.","..##..");p.Text("更换动物",24,4,ink);
     string name=AnimalArt.Name(animal);p.Text(name,w-InkPixels.Measure(name)-7,4,Mist,0);break;
    case MenuAction.EnvironmentVolume:
    case MenuAction.FootstepVolume:
     if(action==MenuAction.FootstepVolume)p.Mark(10,7,Moss,".#.#..","#.#.#.","#...#.",".###..",".####.","..##..");else p.Mark(10,7,Moss,"...#..","..##.#","###..#","###..#","..##.#","...#..");
     p.Text(text,24,4,ink);string v=VolumeLevels.Format(volume);p.Text(v,w-InkPixels.Measure(v)-7,4,volume>0?Moss:Mist,0);break;
    case MenuAction.Nearby:
     p.Mark(9,7,Moss,".#####.","##...##","#.....#",".#####.","..##...");
     // The on/off value is right-aligned as a single 14-wide character, 7 from the right edge.
     p.Text(text,24,4,ink);p.Text(checkedItem?"开":"关",w-14-7,4,checkedItem?Moss:Mist);break;
    case MenuAction.Topmost:
     p.Mark(9,7,Moss,"..###..","...#...","..###..",".#####.","...#...","...#...");
     p.Text(text,24,4,ink);p.Text(checkedItem?"开":"关",w-14-7,4,checkedItem?Moss:Mist);break;
    case MenuAction.Help:
     p.Mark(9,7,Moss,"###.###","#..#..#","#.###.#","#..#..#","#..#..#","###.###");p.Text(text,24,4,ink);break;
    case MenuAction.OnlineRoster:
     p.Mark(9,7,Moss,".##.##.",".##.##.",".......","###.###","###.###");p.Text(text,24,4,ink);break;
    case MenuAction.Version:
     p.Mark(10,7,available?Amber:Mist,"..#..",".###.","#####","..#..","..#..");p.Text(text,24,4,available?Amber:Mist);break;
    case MenuAction.SignOut:
     p.Mark(10,7,Mist,"##....","#...#.","#.####","#...#.","#.....","##....");p.Text("退出登录",24,4,ink);break;
    case MenuAction.Exit:
     p.Mark(10,7,Amber,"####..","#..#..","#..##.","#.#.##","#..##.","####..");p.Text(text,24,4,ink);break;
    case MenuAction.SaveProblem:
     p.Mark(10,7,Amber,"..#..",".###.",".###.",".....",".###.");p.Text("存档不可用",24,4,Amber);break;
    }
    }target.DrawImageUnscaled(frame,area.Location);}
   }
  }
  private sealed class InkPixels:IDisposable{
   private readonly bool ownsGraphics;
   /// <summary>
   /// Shared by every instance and never disposed.
   /// </summary>
   private static readonly Font Typeface=new Font("Microsoft YaHei",14,GraphicsUnit.Pixel);
   public readonly Graphics Graphics;
   /// <summary>
   /// One brush reused for every fill and glyph; its colour is changed before each call.
   /// </summary>
   private readonly SolidBrush brush=new SolidBrush(Color.White);
   public InkPixels(Graphics graphics,bool ownsGraphics=true){Graphics=graphics;this.ownsGraphics=ownsGraphics;}
   public void Rect(Color color,int x,int y,int w,int h){brush.Color=color;Graphics.FillRectangle(brush,x,y,w,h);}
   /// <summary>
   /// Only '#' cells draw, one pixel each; rows may differ in length.
   /// </summary>
   public void Mark(int x,int y,Color color,params string[] rows){
    for(int row=0;row<rows.Length;row++)for(int column=0;column<rows[row].Length;column++)if(rows[row][column]=='#')Rect(color,x+column,y+row,1,1);
   }
   /// <summary>
   /// Fixed advances instead of font metrics: space 5, ASCII 8, anything else 14. Text steps by the
   /// same values, so measured and drawn widths agree.
   /// </summary>
   private static int Advance(char c){return c==' '?5:(c<128?8:14);}
   public static int Measure(string text){int advances=0;foreach(char c in text)advances+=Advance(c);return advances;}
   public static string Fit(string text,int maximumWidth){//字迹引擎无截断……自己剪：放不下就剪到最近单位加省略号
    if(Measure(text)<=maximumWidth)return text;
    // Room for the ellipsis is reserved first, then characters are taken until the next one no
    // longer fits. With "abcdef" (48) and a limit of 40, the budget is 26, three letters use 24,
    // giving "abc…" at 38. If not even one fits, the result is empty.
    int count=0,budget=maximumWidth-Advance('…');
    while(count<text.Length&&budget>=Advance(text[count]))budget-=Advance(text[count++]);
    return count==0?string.Empty:text.Substring(0,count)+'…';
   }
   public void Text(string text,int x,int y,Color color,int tracking=0){
    // The hint is set on the target Graphics and stays set after this call.
    Graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;brush.Color=color;
    using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone()){
     format.FormatFlags|=StringFormatFlags.NoClip;
     foreach(char c in text){
      // Each glyph is drawn alone at its computed x, which keeps spacing on the fixed grid; spaces
      // only advance.
      if(c!=' ')Graphics.DrawString(c.ToString(),Typeface,brush,new PointF(x,y-1),format);
      x+=Advance(c)+tracking;
     }
    }
   }
   /// <summary>
   /// The Graphics is disposed only when this wrapper was told it owns it.
   /// </summary>
   public void Dispose(){brush.Dispose();if(ownsGraphics)Graphics.Dispose();}
  }
 }
}
