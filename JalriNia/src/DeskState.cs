/*
 * Saves and restores the pet window's desk state as one tab-separated line per file.
 * DeskState.ToString writes the tag 9 format. Parse also reads older tags, rewriting 10, 5 and 7
 * into 9, 6 and 8, then checks every field and returns null for anything malformed or out of
 * range. StateStore owns one file and writes only text that differs from what it last read or
 * wrote.
 */
using System;
using System.Globalization;
using System.IO;

namespace JalriNia {
 /// <summary>
 /// Volumes go in quarter steps from 0 to 100; Next runs 0, 25, 50, 75, 100 and then wraps to 0.
 /// </summary>
 internal static class VolumeLevels{
  internal const int Step=25,Full=100;
  internal static int Next(int percent){return percent==Full?0:percent+Step;}
  internal static bool IsValid(int percent){return percent>=0&&percent<=Full&&percent%Step==0;}
  internal static string Format(int percent){return percent.ToString(CultureInfo.InvariantCulture)+"%";}
 }

 internal sealed class SoundVolumes{
  internal readonly int Environment,Footsteps;
  internal SoundVolumes(int environment,int footsteps){Environment=environment;Footsteps=footsteps;}
  internal bool Any{get{return Environment!=0||Footsteps!=0;}}
  internal static readonly SoundVolumes Full=new SoundVolumes(VolumeLevels.Full,VolumeLevels.Full);
  internal static readonly SoundVolumes Silent=new SoundVolumes(0,0);
 }

 internal sealed class DeskState{
  public readonly int Left,Top;
  public readonly int Facing;
  public readonly SoundVolumes Volumes;
  public readonly double Scale;
  public readonly double PlayerX;
  public readonly bool Prone;
  public readonly AnimalKind Animal;
  public DeskState(int left,int top,double scale,double playerX,int facing,bool prone,AnimalKind animal=AnimalKind.Fox,SoundVolumes volumes=null){
   Left=left;Top=top;Scale=scale;PlayerX=playerX;Facing=facing;Prone=prone;Animal=animal;Volumes=volumes??SoundVolumes.Full;
  }
  public override string ToString(){
   // After tag 9 come left, top, scale, player X, facing, prone as 1 or 0, the animal's number and
   // the two volumes. "R" lets Parse read back the same doubles.
   return string.Format(CultureInfo.InvariantCulture,"9\t{0}\t{1}\t{2:R}\t{3:R}\t{4}\t{5}\t{6}\t{7}\t{8}",Left,Top,Scale,PlayerX,Facing,Prone?1:0,(int)Animal,Volumes.Environment,Volumes.Footsteps);
  }
  public static DeskState Parse(string data){
   string[] f=data.Trim().Split('\t');
   // Tag 10, written by SaveWindow, has no player fields, so it becomes tag 9 at Route.StartX,
   // facing 1, not prone, animal 0. For example, fields 10, 40, 60, 2, 50, 75 give scale 2,
   // environment 50 and footsteps 75.
   if(f[0]=="10"){
    if(f.Length!=6)return null;
    f=new[]{"9",f[1],f[2],f[3],Route.StartX.ToString(CultureInfo.InvariantCulture),"1","0","0",f[4],f[5]};
   }else if(f[0]=="5"||f[0]=="7"){
    // Tag 7 needs five fields; tag 5 takes four or five, and a missing fifth field reads as "0".
    // Tag 7 becomes 8 with a volume level, and tag 5 becomes 6 with a mute toggle.
    bool hasLevel=f[0]=="7";
    if(f.Length!=5&&(hasLevel||f.Length!=4))return null;
    string volumes=f.Length==5?f[4]:"0";
    data=string.Format(CultureInfo.InvariantCulture,"{0}\t{1}\t{2}\t{3}\t{4}\t1\t0\t0\t{5}",hasLevel?8:6,f[1],f[2],f[3],Route.StartX,volumes);
    f=data.Split('\t');
   }
   bool userState=f[0]=="9",windowState=userState||f[0]=="8",toggleState=f[0]=="6";
   bool clientState=windowState||toggleState,windowOnly=clientState||f[0]=="4";
   // Tags 9, 8 and 6 need 10, 9 and 9 fields and tag 4 needs 8; only tags 1 to 3 may have 7. Any
   // other tag fails.
   if(clientState?f.Length!=(userState?10:9):windowOnly?f.Length!=8:f.Length!=7||(f[0]!="1"&&f[0]!="2"&&f[0]!="3"))return null;
   // Tags 1 to 4 keep both volumes full, and a 1 in tag 6 mutes both. Only tag 9 sets footsteps
   // apart from the environment.
   int environmentVolume=VolumeLevels.Full;
   if(windowState){
    if(!int.TryParse(f[8],NumberStyles.Integer,CultureInfo.InvariantCulture,out environmentVolume)||!VolumeLevels.IsValid(environmentVolume))return null;
   }
   if(toggleState){
    if(f[8]!="0"&&f[8]!="1")return null;
    if(f[8]=="1")environmentVolume=0;
   }
   int footstepVolume=environmentVolume;
   if(userState){
    if(!int.TryParse(f[9],NumberStyles.Integer,CultureInfo.InvariantCulture,out footstepVolume)||!VolumeLevels.IsValid(footstepVolume))return null;
   }
   // Formats 1 and 2 used another world scale. Their X is range-checked against oldRegionWidth*4 and
   // then converted.
   int oldRegionWidth=f[0]=="1"?510:f[0]=="2"?23040:0;
   int animal=0;
   // Tags 1 to 3 carry no animal and get 0.
   if(windowOnly&&(!int.TryParse(f[7],NumberStyles.Integer,CultureInfo.InvariantCulture,out animal)||!Enum.IsDefined(typeof(AnimalKind),animal)))return null;
   int left,top;double scale,playerX;int facing;
   // Casting to long keeps Math.Abs from overflowing on int.MinValue. The negated comparisons also
   // reject NaN, because every comparison with NaN is false.
   if(!int.TryParse(f[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out left)||!int.TryParse(f[2],NumberStyles.Integer,CultureInfo.InvariantCulture,out top)
    ||!double.TryParse(f[3],NumberStyles.Float,CultureInfo.InvariantCulture,out scale)||!double.TryParse(f[4],NumberStyles.Float,CultureInfo.InvariantCulture,out playerX)
    ||!int.TryParse(f[5],NumberStyles.Integer,CultureInfo.InvariantCulture,out facing)||Math.Abs((long)left)>100000||Math.Abs((long)top)>100000
    ||!(scale>=0.5)||!(scale<=6)||!(playerX>=0)||!(playerX<(oldRegionWidth==0?Route.WorldWidth:oldRegionWidth*4))||(facing!=-1&&facing!=1)||(f[6]!="0"&&f[6]!="1"))return null;
   if(oldRegionWidth!=0)playerX=Biomes.FromPreviousX(playerX,oldRegionWidth);
   return new DeskState(left,top,scale,playerX,facing,f[6]=="1",(AnimalKind)animal,new SoundVolumes(environmentVolume,footstepVolume));
  }
 }

 /// <summary>
 /// lastSaved holds the trimmed text last parsed or written, so saving that same text again skips
 /// the disk.
 /// </summary>
 internal sealed class StateStore{
  private readonly string file;
  private string lastSaved;
  public StateStore(string file){this.file=file;}
  internal static string UserDirectory{get{
   string parent=Environment.GetEnvironmentVariable("LOCALAPPDATA");
   if(String.IsNullOrEmpty(parent))parent=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   return MigrateUserDirectory(parent);
  }}
  /// <summary>
  /// The older folder is renamed only when the new one is absent and the old one is not a reparse
  /// point. If the rename fails, the old folder stays in use unless the new one exists by then.
  /// </summary>
  internal static string MigrateUserDirectory(string parent){
   string current=Path.Combine(parent,"Take A Walk"),legacy=Path.Combine(parent,"JalriNia");
   if(Directory.Exists(current)||!Directory.Exists(legacy))return current;
   try{
    if((File.GetAttributes(legacy)&FileAttributes.ReparsePoint)!=0)return current;
    Directory.Move(legacy,current);return current;
   }catch(IOException){return Directory.Exists(current)?current:legacy;}
   catch(UnauthorizedAccessException){return Directory.Exists(current)?current:legacy;}
  }
  public static StateStore ForUser(){return new StateStore(Path.Combine(UserDirectory,"state.txt"));}
  public static StateStore ForWindow(){return new StateStore(Path.Combine(UserDirectory,"window.txt"));}
  internal static StateStore ForChatMode(){return new StateStore(Path.Combine(UserDirectory,"chat-mode.txt"));}
  /// <summary>
  /// A missing, unreadable or over-16-byte file gives false; only the trimmed text "nearby" gives
  /// true.
  /// </summary>
  internal bool LoadNearbyOnly(){
   try{
    var info=new FileInfo(file);
    if(!info.Exists||info.Length>16)return false;
    lastSaved=File.ReadAllText(file).Trim();return lastSaved=="nearby";
   }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
  }
  internal bool SaveNearbyOnly(bool value){return Save(value?"nearby":"world");}
  public DeskState Load(){
   try{
    var info=new FileInfo(file);
    // Files over 512 bytes are refused unread. lastSaved is set only after a successful parse, so
    // the next save replaces a bad file.
    if(!info.Exists||info.Length>512)return null;
    string text=File.ReadAllText(file);
    var state=DeskState.Parse(text);
    if(state!=null)lastSaved=text.Trim();
    return state;
   }catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
  }
  public bool Save(DeskState state){return Save(state.ToString());}
  public bool SaveWindow(int left,int top,double scale,SoundVolumes volumes){
   return Save(string.Format(CultureInfo.InvariantCulture,"10\t{0}\t{1}\t{2:R}\t{3}\t{4}",left,top,scale,volumes.Environment,volumes.Footsteps));
  }
  private bool Save(string contents)
  {
   if(contents==lastSaved)return true;
   string temp=file+".tmp";
   try{
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    // Writing a temporary file and swapping it in keeps the old state whole if writing fails. On
    // failure lastSaved is unchanged, so the next call tries again.
    File.WriteAllText(temp,contents);
    if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
    lastSaved=contents;return true;
   }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
  }
 }
}
