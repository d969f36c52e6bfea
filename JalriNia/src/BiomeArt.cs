/*
 * Draws biome scenery as pixel art on a Grove.Pixels surface, in a local frame where y=0 is the
 * ground line and negative y rises above it. Per biome it chooses small plants, props, four-slot
 * landmarks, structures, one-column backdrop strips, distant details, foreground pieces and
 * time-driven motion layers, all built from Box, Shape and Sprite plus local helpers. Pick turns a
 * seed and fixed salt into an integer range, so a seed redraws identically each frame. Motion
 * layers and foot-row queries re-derive positions and widths from the same salts and constants as
 * the static drawings, so paired methods must change together.
 */
using System;
using System.Drawing;

namespace JalriNia {
  internal static class BiomeArt {
    /// <summary>
    /// Palette values are packed 24-bit RGB ints, the form Glow unpacks with shifts and the int
    /// Line overload promotes to opaque colors.
    /// </summary>
    private const int Wood=0x67564C, Stone=0x899895;
    private const int Light=0xEFE5C6, Moss=0x75926A;
    private const int Dark=0x34444B;
    private const int Pink=0xE3AABA, Red=0xBB5B52, Cyan=0x82D6D4;
    /// <summary>
    /// CanopyTrunkWidth is both the trunk stroke width in Canopy and the value foot-row queries
    /// report for canopy trees. PoleBase and PoleWidth are the start row and stroke width of the
    /// railway pole, and RegionalFootRows reports their sum.
    /// </summary>
    private const int CanopyTrunkWidth=7, PoleBase=1, PoleWidth=4;
    /// <summary>
    /// SnowPine starts its trunk at row SnowPineBase with width SnowPineWidth, so the trunk covers
    /// rows 1 through 5 plus the stroke; CherrySilhouetteWidth is the trunk width of the Sakura
    /// foreground curve and the width reported for Sakura silhouettes.
    /// </summary>
    private const int SnowPineBase=1, SnowPineWidth=5, CherrySilhouetteWidth=8;
    /// <summary>
    /// Equals SnowPineBase plus SnowPineWidth (1+5=6); it is what RegionalFootRows returns for snow
    /// silhouettes, so it has to follow any change to the pine trunk.
    /// </summary>
    internal const int SnowPineFootRows=6;

    /// <summary>
    /// Draws one small plant rooted at (x,y) with size h; each biome branch returns early, and
    /// parity of h picks colour or shape variants. Biomes not caught by an early branch fall
    /// through to a generic stalk with a leaf.
    /// </summary>
    public static void Plant(Grove.Pixels g,int x,int y,Biome biome,int h){
      // Cave crystals are 2 rows taller than h and 3 wide; even h uses Cyan, odd h the other tint.
      if(biome==Biome.Cave){Crystal(g,x,y,h+2,3,h%2==0?Cyan:0x9D8CDA);return;}
      if(biome==Biome.Snow){g.Shape(0xDCE8EC,x-5,y,x-3,y-2,x+2,y-h/2,x+5,y);return;}
      if(biome==Biome.Dunes){if(h>7)Cactus(g,x,y,h);else g.Shape(0xB58A65,x-4,y,x-1,y-2,x+4,y-1,x+6,y);return;}
      // Only even h draws the shell-like mound here; odd h on Coast falls through to the generic
      // Moss stalk below.
      if(biome==Biome.Coast&&h%2==0){g.Shape(0xD7C6AA,x-3,y,x-2,y-3,x+2,y-4,x+4,y);g.Box(0xA49C89,x,y-3,1,2);return;}
      // Maple and Sakura share one layout and differ only in the two colour choices; heights under
      // 5 add a small post and a cap on top.
      if(biome==Biome.Maple||biome==Biome.Sakura){g.Box(biome==Biome.Maple?0xD48850:Pink,x-3,y-1,6,2);g.Box(biome==Biome.Maple?0xE6A660:0xF3C9D2,x,y-2,3,1);
        if(h<5){g.Box(Light,x,y-4,1,3);g.Box(Red,x-2,y-5,5,2);}
        return;}
      int color=biome==Biome.Bamboo?0x91AD70:Moss;
      // Lake reeds are 4 rows taller than h, and the extra length carries the head box drawn at
      // the top.
      if(biome==Biome.Lake)h+=4;
      // The stalk is a 1-px column h tall, and the Shape adds a leaf that leans left from near the
      // base to 3 rows below the tip.
      g.Box(color,x,y-h,1,h);g.Shape(color,x,y-2,x-4,y-h+3,x,y);
      if(biome==Biome.Lake)g.Box(0x94755B,x,y-h,2,3);
      else if(biome==Biome.Flowers||biome==Biome.Birch)g.Box(biome==Biome.Birch?Light:(h%2==0?0xB899CC:Pink),x-1,y-h,3,2);
    }
    /// <summary>
    /// Tries the regional prop first; only biomes RegionalProp rejects reach the switch, which
    /// covers Lake, Maple and Dunes and sends any other remaining biome, Birch among them, to the
    /// default stone slab.
    /// </summary>
    public static void Prop(Grove.Pixels g,Biome biome,int seed,double size){
      if(RegionalProp(g,biome,seed))return;
      // height runs from 20 at size 0 to 45 at size 1, truncated.
      int height=20+(int)(size*25);
      switch(biome){
        case Biome.Lake:
          // Seven reeds at i = -12, -8, …, 12; C# remainder keeps the sign, so i=-8 gives
          // y=4+(-2)=2, and i=-12 gives height 7+5=12, which Plant raises to 16 for Lake.
          for(int i=-12;i<14;i+=4)Plant(g,i,4+i%3,biome,7+Math.Abs(i)%7);
          g.Box(0x80674E,-12,0,5,10);g.Box(0xB29470,-12,0,5,1);
          break;
        case Biome.Maple:Canopy(g,0,0,height,0xB95746,0xE39453);break;
        // The cactus uses half the prop height, 10 at size 0 and 22 at size 1, with a flat box
        // beside it.
        case Biome.Dunes:Cactus(g,0,0,height/2);g.Box(Light,7,1,9,2);break;
        default:g.Shape(Stone,-17,0,-10,-9,1,-12,12,-10,20,0);g.Box(0xB1B4A1,-9,-8,16,2);break;
      }
    }
    /// <summary>
    /// Hashes the element id with h=h*31+c from 17 (for id "a": 17*31+97=624), wrapping on overflow
    /// in C#'s default unchecked context, then mixes it through SceneryField.Seed with salt 329.
    /// </summary>
    public static int LandmarkSeed(SceneElement item){int h=17;foreach(char c in item.id)h=h*31+c;return SceneryField.Seed(h,329);}
    /// <summary>
    /// Reports the ground-stroke width of a landmark picked by item.seed%4; a negative seed gives a
    /// negative remainder, matches no case and yields 0, as do all other pairs.
    /// </summary>
    internal static int LandmarkFootRows(SceneElement item,Biome biome){
      int variant=item.seed%4;
      if(biome==Biome.Birch&&variant==1)return 2;
      // Birch branch 3 and Maple branch 2 both draw Canopy, whose trunk stroke is
      // CanopyTrunkWidth.
      if(biome==Biome.Birch&&variant==3)return CanopyTrunkWidth;
      if(biome==Biome.Maple&&variant==2)return CanopyTrunkWidth;
      // Bamboo branch 2 draws seven root curves of width 10-|i-3|, the widest being 10 at i=3.
      if(biome==Biome.Bamboo&&variant==2)return 10;
      // Sakura branch 3 draws WeepingCherry with height 52, so the same height is passed here; the
      // seed is rehashed from the id rather than taken from item.seed.
      if(biome==Biome.Sakura&&variant==3)return CherryFootRows(LandmarkSeed(item),52);
      return 0;
    }
    /// <summary>
    /// Dispatches to the biome's landmark drawer; each drawer treats slot 0, 1 and 2 specially and
    /// sends any other slot value to its last branch.
    /// </summary>
    public static void Landmark(Grove.Pixels g,Biome biome,int slot,int seed){
      switch(biome){
        case Biome.Coast:Coast(g,slot,seed);break;
        case Biome.Lake:Lake(g,slot);break;
        case Biome.Flowers:Flowers(g,slot,seed);break;
        case Biome.Railway:Railway(g,slot,seed);break;
        case Biome.Birch:Birch(g,slot);break;
        case Biome.Maple:Maple(g,slot);break;
        case Biome.Sakura:Sakura(g,slot,seed);break;
        case Biome.Bamboo:Bamboo(g,slot,seed);break;
        case Biome.Cave:Cave(g,slot,seed);break;
        case Biome.Snow:Snow(g,slot,seed);break;
        case Biome.Clouds:Clouds(g,slot,seed);break;
        case Biome.Dunes:Dunes(g,slot);break;
      }
    }
    private static void Lake(Grove.Pixels g,int n){
      if(n==0){
        g.Shape(Wood,-34,-5,-19,8,14,12,35,-12,16,-4,-16,-2);
        // The bird sits at the end of the upper plank line.
        Line(g,0xC39872,-26,0,27,-7,2);Line(g,Wood,-4,-18,11,8,3);Bird(g,27,-11,Light);
      } else if(n==1){
        // A 48-wide arch gives cap 8 and inner max(4,5)=5 inside Arch.
        Arch(g,-24,-38,48,45,Stone);
      } else if(n==2){
        // The dock spans x -65 to 54; the porch frame above it carries the roof shapes and a
        // lantern at (15,-24), which LandmarkMotion lights with a glow just below at night.
        Dock(g,-65,6,119); Porch(g,-24,-30,49,35,Wood);
        g.Box(0x9C836A,-21,-28,2,31);g.Box(0xAF8B6D,22,-28,2,31);
        g.Shape(0x344F52,-35,-30,-26,-32,-15,-40,-5,-46,6,-45,16,-38,27,-32,35,-31,29,-27,16,-29,-18,-29,-30,-27);
        g.Shape(0x709287,-32,-31,-24,-33,-15,-40,-6,-45,3,-44,-4,-38,-14,-34,-21,-31);
        g.Shape(0x48696A,0,-44,8,-43,17,-37,25,-33,32,-31,13,-31,7,-35);
        g.Box(0xADAD8A,-29,-30,59,1);g.Box(0xD3B190,-23,-27,46,1);
        // Posts at x -22, -11, 0, 11 and 22, each dropped 0 to 2 rows by |i|%3 so their tops are
        // uneven.
        for(int i=-22;i<24;i+=11)g.Box(0x846D59,i,-4+Math.Abs(i)%3,2,8);
        g.Box(0x9A8169,-24,-5,49,2);Lantern(g,15,-24);
      } else {
        Cabin(g,-30,-39,45,39,0x9D7A60);
        // The ring at (18,-9) of radius 16 is the rim around the 15-radius wheel that
        // LandmarkMotion spins for Lake slot 3.
        Ring(g,0x956B52,18,-9,16);
      }
    }
    private static void Birch(Grove.Pixels g,int n){
      if(n==0){
        Line(g,Wood,-6,0,0,-31,4);g.Shape(0x9C8767,-15,-28,12,-33,19,-26,13,-20,-13,-19);g.Box(Moss,-11,-23,19,2);Bird(g,4,-32,0xD0B18D);
      } else if(n==1){
        // Two overlapping canopies with different heights and offsets form the back of the rock
        // shapes drawn after them.
        Canopy(g,-8,-31,23,0x476E5D,0x89A478);Canopy(g,8,-37,20,0x64866A,0xA0AE7A);
        g.Shape(0xBDB4A5,-33,1,-26,-4,-24,-19,-21,-30,-18,-41,-10,-46,2,-45,14,-49,21,-41,18,-30,19,-18,23,-7,33,0,13,1,10,-7,9,-20,7,-28,1,-34,-7,-32,-12,-26,-13,-16,-15,-4,-22,1);
        g.Shape(0xE0D5B9,-25,-5,-22,-18,-17,-37,-11,-43,-6,-41,-12,-33,-17,-27,-18,-11);
        g.Shape(0x8C8375,16,-34,19,-23,22,-6,28,-1,14,0,13,-7,11,-24);
        g.Shape(0x776D63,-35,1,-26,-5,-18,-8,-21,-1,-28,2);
        // Dash rows run every 5 rows from -38; i%3 and |i|%4 shift and vary the dashes so the
        // texture is not a regular grid.
        for(int i=-38;i<-6;i+=5){g.Box(0x6B6961,-19+i%3,i,5+Math.Abs(i)%4,1);g.Box(0x8A7B6E,12+i%4,i+2,5,1);}
        g.Box(0x9FC196,9,-8,4,2);g.Box(0xB2D4A7,-13,-10,3,1);
      } else if(n==2){
        g.Box(Stone,-25,-4,50,4);g.Shape(Stone,-17,-18,12,-18,15,-30,23,-32,26,-27,17,-22,15,-11,-14,-10);
        // Four slanted posts at x -14, -5, 4 and 13 hold up the slab.
        for(int x=-14;x<=13;x+=9)Line(g,Stone,x,-13,x-2,-4,2);
        Line(g,Light,21,-30,18,-41,2);Line(g,Light,22,-37,28,-43,1);Line(g,Moss,-14,-10,8,-16,2);Disk(g,25,-36,2,0xB59170);
      } else {
        // A 58-tall canopy with a cabin from y -52 to -26 and a platform at -26; LandmarkMotion
        // adds the swaying ladder from the platform down to the ground and a night glow at
        // (9,-41).
        Canopy(g,-9,0,58,0x567A64,0x82A377);Cabin(g,-4,-52,32,26,0x957858);Dock(g,-16,-26,55);
      }
    }
    private static void Maple(Grove.Pixels g,int n){
      if(n==0){
        g.Box(Wood,-4,-12,5,13);Frame(g,-13,-27,25,17,0xA24C42,0xC5755B);Line(g,Red,-12,-26,-9,-32,3);g.Box(Dark,-7,-23,13,2);g.Box(Light,-5,-19,4,2);
      } else if(n==1){
        Dock(g,-35,-6,70);g.Box(Stone,-34,-10,68,6);
        Disk(g,4,-19,8,0x989B8D);g.Box(Stone,-7,-17,21,7);g.Shape(Stone,-3,-24,0,-30,4,-25);g.Box(Dark,7,-21,2,1);g.Box(0xD88D50,2,-26,6,2);
      } else if(n==2){
        // The extra line from (-15,-39) to (28,-37) is the branch that holds the swing
        // LandmarkMotion hangs at (21,-36).
        Canopy(g,-18,0,56,0xAF5642,0xE59154);Line(g,Wood,-15,-39,28,-37,5);
      } else {
        Arch(g,-37,-24,74,30,Stone);g.Box(0xB7B19B,-40,-24,80,3);
        // Bars at i = -28, -19, …, 26; C# remainder is -1 for odd negatives, so colours alternate
        // across zero as well.
        for(int i=-28;i<30;i+=9)g.Box(i%2==0?0xC57449:0xD79857,i,2,5,2);
      }
    }
    private static void Dunes(Grove.Pixels g,int n){
      if(n==0){
        // LandmarkMotion drops a moving ground patch under this disk while Altitude is positive.
        g.Box(0x94765D,-15,-6,30,6);Disk(g,0,-20,16,0xBA9475);Ring(g,Light,0,-20,13);
        g.Shape(Wood,-5,-17,7,-32,4,-16,-8,-14);
      } else if(n==1){
        g.Shape(0x79ABA6,-37,-3,-20,-11,10,-14,40,-3,25,9,-8,12,-23,7,13,4,20,-2,10,-7,-11,-6);
        // The pool gets ripple and drifting foam boxes from LandmarkMotion's Dunes slot 1 case.
        Palm(g,-26,-2,31);Palm(g,23,-5,38);
      } else if(n==2){
        g.Shape(0x936651,-55,1,-48,-8,-46,-19,-39,-34,-28,-43,-13,-48,3,-47,11,-44,22,-46,34,-40,43,-30,47,-18,46,-10,55,0,33,1,32,-10,27,-21,20,-29,8,-33,-2,-31,-12,-34,-21,-29,-27,-20,-30,-7,-36,1);
        g.Shape(0xC28E69,-49,-1,-43,-18,-38,-32,-28,-41,-13,-46,3,-45,10,-42,-4,-40,-22,-36,-30,-28,-35,-17,-37,-7,-44,0);
        g.Shape(0xB98762,14,-42,22,-44,33,-39,42,-29,45,-17,43,-9,52,0,38,0,35,-11,29,-23);
        g.Box(0xD4AA80,-23,-39,23,1);g.Box(0xD4AA80,18,-39,13,1);g.Box(0xB17F60,-42,-22,11,2);g.Box(0xB17F60,34,-21,10,1);g.Box(0xB17F60,-46,-12,12,1);g.Box(0xD3A17A,38,-13,7,2);
        g.Shape(0xB48763,-57,0,-53,-6,-49,-4,-43,1);g.Shape(0xA87658,45,1,52,-5,58,-2,63,2);
      } else {
        g.Shape(0xB79170,-28,0,-25,-26,-17,-35,7,-35,22,-23,28,0);
        g.Shape(0xD1AD83,-22,-19,-13,-26,8,-25,24,-14,20,0,-20,0);
        g.Box(Dark,-15,-16,10,3);g.Box(Dark,7,-14,10,3);g.Shape(0xA78365,-2,-19,4,-4,-4,-5);
      }
    }

    /// <summary>
    /// Color.FromArgb(int) reads the top byte as alpha, so a 24-bit value would be fully
    /// transparent; rebuilding it with alpha 255 makes every int-coloured line opaque.
    /// </summary>
    internal static void Line(Grove.Pixels g,int color,int x,int y,int endX,int endY,int width=1){
      Line(g,Color.FromArgb(255,Color.FromArgb(color)),x,y,endX,endY,width);
    }
    internal static void Line(Grove.Pixels g,Color color,int x,int y,int endX,int endY,int width=1){
      // Steps along the longer axis so consecutive samples are at most one pixel apart on both
      // axes. From (0,0) to (3,1): steps=3, t=0, 1/3, 2/3, 1 round to (0,0), (1,0), (2,1), (3,1).
      int steps=Math.Max(Math.Abs(endX-x),Math.Abs(endY-y));
      for(int i=0;i<=steps;i++){
        // With equal endpoints steps is 0, so t stays 0 and one square is stamped at the start
        // instead of dividing by zero.
        double t=steps==0?0:(double)i/steps;
        // Each sample stamps a width-by-width Box whose corner is the sample, so thick lines grow
        // toward positive x and y rather than centring on the path.
        g.Box(color,(int)Math.Round(x+(endX-x)*t),(int)Math.Round(y+(endY-y)*t),width,width);
      }
    }
    private static void Porch(Grove.Pixels g,int x,int y,int w,int h,int color){
      // A 3-row top beam and two 3-px posts at the outer edges, each h tall, with the span between
      // left open.
      g.Box(color,x,y,w,3);g.Box(color,x,y,3,h);g.Box(color,x+w-3,y,3,h);
    }
    private static void Frame(Grove.Pixels g,int x,int y,int w,int h,int edge,int fill){
      // The edge colour fills the whole rectangle and the fill is laid inside with a 2-px margin,
      // so the border is 2 px thick.
      g.Box(edge,x,y,w,h);g.Box(fill,x+2,y+2,w-4,h-4);
    }
    private static void Roof(Grove.Pixels g,int x,int y,int w,int h,int color){
      // A triangle whose base lies 2 rows below y from x to x+w and whose apex is h rows above y
      // at the centre.
      g.Shape(color,x,y+2,x+w/2,y-h,x+w,y+2);
    }
    private static void Cabin(Grove.Pixels g,int x,int y,int w,int h,int tint){
      // The roof overhangs 4 px on each side and is a fixed 12 rows tall regardless of the cabin
      // height.
      Frame(g,x,y,w,h,Wood,tint);Roof(g,x-4,y,w+8,12,Dark);
      // Board lines start 6 rows below the top and repeat every 5 rows while still at least 2 rows
      // above the bottom edge.
      for(int wall=y+6;wall<y+h-1;wall+=5)g.Box(Wood,x+2,wall,w-4,1);
      // The door is 9 wide, sits 5 px from the right wall and reaches the cabin's bottom edge.
      Frame(g,x+5,y+7,10,8,Wood,0xD5BF91);g.Box(Wood,x+w-14,y+h-13,9,13);
    }
    private static void Arch(Grove.Pixels g,int x,int y,int w,int h,int color){
      // cap sets how far the outer corners round off and inner the leg thickness, never under 4;
      // for w=74 cap is 12 and inner is 8.
      int cap=w/6,inner=Math.Max(4,w/9);
      // One polygon walks the outer outline from the left foot over the top to the right foot,
      // then back along the inner opening, leaving the opening undrawn.
      g.Shape(color,x,y+h,x+2,y+cap,x+cap,y+3,x+w/3,y,x+w*2/3,y,x+w-cap,y+3,x+w-2,y+cap,x+w,y+h,x+w-inner,y+h,x+w-inner-2,y+cap+inner,x+w*2/3,y+inner,x+w/3,y+inner,x+inner+2,y+cap+inner,x+inner,y+h);
      g.Box(Light,x+w/3,y+2,w/3,1);
    }
    private static void Canopy(Grove.Pixels g,int x,int y,int h,int dark,int light){
      // mid is half the height. The trunk leans from x-3 at the base to x+2 at 11 rows below the
      // top, and two 3-px branches fork from mid height to the left and right crown edges.
      int mid=h/2;Line(g,Wood,x-3,y,x+2,y-h+11,CanopyTrunkWidth);Line(g,Wood,x,y-mid,x-20,y-h+13,3);Line(g,Wood,x,y-mid,x+22,y-h+15,3);
      g.Shape(dark,x-mid-5,y-h+15,x-mid,y-h+5,x-10,y-h,x+13,y-h+2,x+mid+5,y-h+9,x+mid,y-h+19,x+9,y-h+24,x-mid+6,y-h+22);
      // Highlight patches sit every 5 px across the crown, each dropped by |i*11|%10 rows so they
      // scatter vertically.
      for(int i=-mid+4;i<mid;i+=5)g.Box(light,x+i,y-h+7+Math.Abs(i*11)%10,5,2);
    }
    private static void Dock(Grove.Pixels g,int x,int y,int w){
      g.Box(Wood,x,y,w,5);g.Box(0xA68D70,x,y,w,1);
      // From 3 px in and every 9 px after, each plank seam gets a dark 1-px line and a 3-wide post
      // reaching 7 rows below the deck.
      for(int px=3;px<w;px+=9){g.Box(0x4F4C45,x+px,y+1,1,4);g.Box(Wood,x+px,y+5,3,7);}
    }
    private static void Ladder(Grove.Pixels g,int x,int top,int bottom){
      // Both rails drift 2 px right from top to bottom; rungs repeat every 4 rows from 2 below the
      // top.
      Line(g,0xB59670,x,top,x+2,bottom,1);Line(g,0xB59670,x+7,top,x+9,bottom,1);
      for(int py=top+2;py<bottom;py+=4)g.Box(Light,x+1,py,7,1);
    }
    internal static void Disk(Grove.Pixels g,int x,int y,int r,int color){
      // Each row yy gets a span of half-width floor(sqrt(r²-yy²)); for r=2 the rows are 1, 3, 5, 3
      // and 1 px wide. A negative r runs no rows.
      for(int yy=-r;yy<=r;yy++){int half=(int)Math.Sqrt(r*r-yy*yy);g.Box(color,x-half,y+yy,2*half+1,1);}
    }
    private static void Ring(Grove.Pixels g,int color,int x,int y,int r){
      // 36 samples 10 degrees apart, each a 2x2 dot, so larger radii show gaps between dots.
      for(int i=0;i<36;i++){double a=i*Math.PI/18;g.Box(color,x+(int)Math.Round(Math.Cos(a)*r),y+(int)Math.Round(Math.Sin(a)*r),2,2);}
    }
    private static void Lantern(Grove.Pixels g,int x,int y){
      g.Box(Wood,x,y-3,1,3);Frame(g,x-3,y,7,8,Dark,0xD1AA73);
    }
    private static void Bird(Grove.Pixels g,int x,int y,int color){
      // A body polygon with a beak box at its right and a leg below.
      g.Shape(color,x-4,y-3,x+1,y-3,x+5,y-8,x+7,y-6,x+5,y,x-3,y+1);g.Box(0xCB9862,x+6,y-6,3,1);g.Box(Wood,x+2,y,1,3);
    }
    private static void Cactus(Grove.Pixels g,int x,int y,int h){
      // A 5-wide stem with a 1-px highlight, and two arms each built from a horizontal and a
      // vertical box.
      g.Box(0x668871,x-2,y-h,5,h);g.Box(0x83A07B,x,y-h,1,h);
      g.Box(0x668871,x+3,y-h+6,6,3);g.Box(0x668871,x+7,y-h+2,3,7);g.Box(0x668871,x-8,y-h+8,8,3);g.Box(0x668871,x-8,y-h+5,2,6);
    }
    private static void Crystal(Grove.Pixels g,int x,int y,int h,int w,int color){
      // The first shape is the whole crystal; the second overpaints its right half in a shade, and
      // the line adds a highlight on the left.
      g.Shape(color,x-w,y,x-w+1,y-h+7,x+1,y-h,x+w,y-h+8,x+w,y-2,x,y+2);
      g.Shape(0x517E99,x+1,y-h,x+w,y-h+8,x+w,y-2,x+1,y);
      Line(g,0xC0E4DB,x-2,y-h+7,x-2,y-5,1);
    }
    private static void Palm(Grove.Pixels g,int x,int y,int h){
      Line(g,Wood,x,y,x-4,y-h,3);
      // Five fronds, side -2 to 2, each reaching side*7 out and rising less the further it leans.
      for(int side=-2;side<=2;side++)
        g.Shape(Moss,x-4,y-h,x+side*7,y-h-7+Math.Abs(side)*3,x+side*11,y-h+9,x-4,y-h+3);
    }
    private static void Swing(Grove.Pixels g,int x,int y,int drift){
      // Ropes hang 27 rows; drift offsets only their lower ends and the seat, so the seat swings
      // while the hangers stay fixed.
      Line(g,Light,x-6,y,x-6+drift,y+27,1);Line(g,Light,x+6,y,x+6+drift,y+27,1);g.Box(Wood,x-9+drift,y+27,18,3);
    }
    private static void Wheel(Grove.Pixels g,int x,int y,int r,double a,int color,int spokes){
      // Spokes are spaced 2π/spokes apart starting at angle a, so raising a over time turns the
      // wheel.
      for(int s=0;s<spokes;s++){double t=a+s*Math.PI*2/spokes;Line(g,color,x,y,x+(int)Math.Round(r*Math.Cos(t)),y+(int)Math.Round(r*Math.Sin(t)),2);}
      Disk(g,x,y,2,Light);
    }
    private static void Glow(Grove.Pixels g,int x,int y,int color,int radius){
      // Unpacks the 24-bit colour into channels to rebuild it with alpha 22.
      int r=(color>>16)&255,green=(color>>8)&255,b=color&255;
      // Stacks diamonds shrinking by 3 px from radius, so radius 16 draws sizes 16, 13, 10, 7, 4,
      // 1; the centre lies under all six layers and the rim under one. A radius of 0 or less draws
      // nothing.
      for(int s=radius;s>0;s-=3)g.Shape(Color.FromArgb(22,r,green,b),x-s,y,x,y-s,x+s,y,x,y+s);
    }
    /// <summary>
    /// Draws the animated layer over a landmark: a ground patch for every non-cave biome while
    /// Altitude is positive, then either the regional motion or, for the remaining biomes, the
    /// per-slot effects below.
    /// </summary>
    public static void LandmarkMotion(Grove.Pixels g,Biome biome,int n,int seed,double time,Daylight sky,double player){
      // sway is an integer in -3..3 shared by the swing and the ladder.
      int sway=(int)Math.Round(Math.Sin(time*1.7)*3);
      // The patch's far edge sits 8 px out at Altitude 1 and 42 px at Altitude 0, on the positive
      // side while Phase is below 0.5 and the negative side after; its alpha scales with Ambient.
      if(sky.Altitude>0&&biome!=Biome.Cave){int x=(int)((8+34*(1-sky.Altitude))*(sky.Phase<.5?1:-1));g.Shape(Color.FromArgb((int)(39*sky.Ambient),43,48,48),-10,0,10,0,x+12,4,x-8,5);}
      // Regional biomes return here, so the slot checks below only act for Lake, Maple, Birch and
      // Dunes.
      if(RegionalMotion(g,biome,n,seed,time,sky,player))return;
      // Drops fall from row 4 as (time*12+i*3)%9 grows, wrapping every 9 rows, offset 3 rows from
      // each other.
      if(biome==Biome.Lake&&n==3){Wheel(g,18,-9,15,time*.65,0xA67654,7);for(int i=0;i<4;i++)g.Box(Cyan,27+i*3,4+(int)((time*12+i*3)%9),2,1);}
      // The swing's drift doubles while the player is within 28 px of the landmark centre.
      if(biome==Biome.Maple&&n==2)Swing(g,21,-36,sway*(Math.Abs(player)<28?2:1));
      if(biome==Biome.Birch&&n==3)Ladder(g,22+sway,-25,0);
      // The patch end follows sin(Phase·2π)*29, so it sweeps from one side of the disk to the
      // other across a full phase.
      if(biome==Biome.Dunes&&n==0&&sky.Altitude>0){int x=(int)(Math.Sin(sky.Phase*Math.PI*2)*29);g.Shape(Color.FromArgb(67,54,45,49),0,-5,x,3,x+9,6,6,0);}
      // Foam x runs (time*5)%35-17, i.e. -17 to 17, then jumps back; |x|%4 makes it bob as it
      // moves.
      if(biome==Biome.Dunes&&n==1){int x=(int)((time*5)%35)-17;g.Box(0xBBD4C0,x,-3+Math.Abs(x)%4,8,1);g.Box(0x8BBDB8,-24,-1,8+(int)(time%3),1);}
      // Both lamps glow only while Ambient is under 0.54.
      if(sky.Ambient<.54){
        if(biome==Biome.Lake&&n==2)Glow(g,15,-22,0xFFC77B,16);
        if(biome==Biome.Birch&&n==3)Glow(g,9,-41,0xFFC677,15);
      }
    }
    /// <summary>
    /// Scales SceneryField.Unit(seed,salt) across max-min+1 values and truncates, so for Unit
    /// values below 1 the result lies from min to max inclusive; Pick(seed,119,0,4) yields one of
    /// five values.
    /// </summary>
    private static int Pick(int seed,int salt,int min,int max){return min+(int)(SceneryField.Unit(seed,salt)*(max-min+1));}
    private static Color Translucent(int rgb,double opacity){
      // Opacity is passed through SceneryField.Clamp before scaling, and an opacity of 0.5 gives
      // alpha 127.
      int alpha=(int)(255*SceneryField.Clamp(opacity));return Color.FromArgb(alpha,Color.FromArgb(rgb));
    }
    /// <summary>
    /// Returns the ground-stroke width of the regional prop, silhouette or foreground piece a seed
    /// produces, recomputed from the same constants and salts as the drawing.
    /// </summary>
    internal static int RegionalFootRows(Biome biome,int seed,bool silhouette){
      switch(biome){
        // Poles start at row PoleBase and are PoleWidth wide, so they report 5; the cabinet drawn
        // when UtilityPole is false reports 0.
        case Biome.Railway:return UtilityPole(seed)?PoleBase+PoleWidth:0;
        case Biome.Snow:return silhouette?SnowPineFootRows:0;
        case Biome.Maple:return CanopyTrunkWidth;
        // The non-silhouette height repeats RegionalProp's Pick(seed,109,23,43) so it matches the
        // WeepingCherry actually drawn.
        case Biome.Sakura:return silhouette?CherrySilhouetteWidth:CherryFootRows(seed,Pick(seed,109,23,43));
        case Biome.Bamboo:
          int reach=0;
          // Replays BambooBrake's stem count (salt 293) and per-stem widths (salt 379+slot) and
          // keeps the thickest, giving 2 to 4.
          for(int slot=0,count=Pick(seed,293,3,7);slot<count;slot++)reach=Math.Max(reach,Pick(seed,379+slot,2,4));
          return reach;
        default:return 0;
      }
    }
    internal static double RegionalPropChance(Biome biome,int x){
      // The salt adds the biome's numeric value, so each biome samples its own density field.
      double density=SceneryField.Density(x,1901+(int)biome);
      switch(biome){
        // Each biome maps density to a chance as base plus scale; Coast at density 0.5 gives
        // 0.14+0.235=0.375, and unlisted biomes return 0.
        case Biome.Coast:return .14+density*.47;
        case Biome.Flowers:return .15+density*.68;
        case Biome.Railway:return .17+density*.37;
        case Biome.Sakura:
        case Biome.Bamboo:return .09+density*.32;
        case Biome.Cave:return .22+density*.53;
        case Biome.Snow:return .2+density*.46;
        case Biome.Clouds:return .17+density*.31;
        default:return 0;
      }
    }
    /// <summary>
    /// Draws a seeded prop for eight biomes and returns true; false tells Prop to use its own
    /// drawings.
    /// </summary>
    private static bool RegionalProp(Grove.Pixels g,Biome biome,int seed){
      switch(biome){
        case Biome.Coast:TidalShelf(g,seed);break;
        case Biome.Flowers:FlowerDrift(g,seed,0,0,17,true);break;
        case Biome.Railway:RailwayHardware(g,seed);break;
        // Tree height 23 to 43 comes from salt 109, the same salt RegionalFootRows replays, and 4
        // to 8 blossom clusters from salt 127.
        case Biome.Sakura:WeepingCherry(g,seed,Pick(seed,109,23,43),Pick(seed,127,4,8));break;
        case Biome.Bamboo:BambooBrake(g,seed,0,0,0,false);break;
        // Crystals grow 15 to 32 long, and one of Pick's four values (0) hangs them from above.
        case Biome.Cave:CrystalBed(g,seed,Pick(seed,109,15,32),Pick(seed,111,0,3)==0);break;
        case Biome.Snow:Snowbank(g,seed,18,11);break;
        case Biome.Clouds:MarbleRuin(g,seed);break;
        default:return false;
      }
      return true;
    }
    internal static bool HasRegionalStructure(Biome biome){
      // True for every biome except these four; RegionalStructure draws for Coast, Flowers,
      // Railway, Bamboo, Sakura, Cave, Snow and Clouds.
      return biome!=Biome.Lake&&biome!=Biome.Birch&&biome!=Biome.Maple&&biome!=Biome.Dunes;
    }
    internal static void RegionalStructure(Grove.Pixels g,Biome biome,int seed){
      // reach is the half-width (17 to 31), height 9 to 18 and tilt -4 to 4; all eight cases share
      // these three picks.
      int reach=Pick(seed,1639,17,31),height=Pick(seed,1657,9,18),tilt=Pick(seed,1663,-4,4);
      switch(biome){
      case Biome.Coast:Dock(g,-reach,1,reach*2);
        // Posts start 3 px in and step 7 to 17 px, the step salted by x so spacing varies along
        // the dock yet repeats for the seed; each post leans by tilt and rises 6 to 16 rows.
        for(int x=-reach+3;x<reach;x+=Pick(seed,1667+x,7,17)){int y=-Pick(seed,1679+x,6,16);
          Line(g,0x786658,x,5,x+tilt,y,3);g.Box(0xAF9879,x+tilt-1,y,4,2);
          SceneryInk.Curve(g,0xB2A286,x+tilt,y+4,x+4,y+9,x+12,y+2,1);}
        break;
      // Stakes step 6 to 13 px; two of the three values of Pick(seed,1697+x,0,2) add a crossbar.
      case Biome.Flowers:for(int x=-reach;x<reach;x+=Pick(seed,1693+x,6,13)){
          Line(g,0x8B775F,x,2,x+tilt,-height,3);if(Pick(seed,1697+x,0,2)!=0)
            Line(g,0xB49878,x,-6,x+9,-8,2);}
        FlowerDrift(g,seed,0,0,reach,false);break;
      case Biome.Railway:
        g.Shape(0x65695F,-reach,0,-reach+4,-height,reach-6,-height-3,reach,0);
        g.Shape(0x8E8172,-reach+2,-height,-reach+6,-height-6,reach-2,-height-9,reach+4,-height-5,reach+3,-height-2);
        // Vertical slats start 6 px in, step 4 to 9 px and stop 5 px short of the right end.
        for(int x=-reach+6;x<reach-5;x+=Pick(seed,1709+x,4,9))g.Box(0x777B6D,x,-height+2,1,height-3);
        Frame(g,tilt-5,-height+2,12,height-2,0x554F46,0x9D927D);
        g.Box(0x5D6258,tilt+2,-6,2,1);break;
      case Biome.Bamboo:
        // Each roof piece's top varies -3 to 5 rows around -height and its width 6 to 12.
        for(int x=-reach;x<reach;x+=Pick(seed,1721+x,7,12)){int y=-height+Pick(seed,1723+x,-3,5),roof=Pick(seed,1733+x,6,12);
          g.Shape(0x708275,x,1,x+tilt,y+3,x+tilt+3,y,x+roof,y+1,x+roof,2);
          g.Box(0x8C9E75,x+tilt+2,y+2,roof-3,2);g.Box(0x4F685F,x+3,y+6,roof-3,1);}
        break;
      case Biome.Sakura:
        for(int x=-reach;x<=reach;x+=Pick(seed,1741+x,9,17)){
          Line(g,0xA05553,x,0,x+tilt,-height,3);g.Box(0x76565B,x+tilt-2,-height,6,2);}
        SceneryInk.Curve(g,0xBB675D,-reach,-height+6,0,-height-4,reach,-height+6,3);
        SceneryInk.Curve(g,0x87595A,-reach,-4,0,-12,reach,-4,2);break;
      case Biome.Cave:
        Line(g,0x6D737B,-reach,-height,reach-1,-height+4,2);
        // (x+reach)/13 lowers the boxes by one row per 13 px, so the ledge slopes down to the
        // right like the line above it.
        for(int x=-reach;x<reach;x+=Pick(seed,1759+x,5,9))g.Box(0x555760,x,-height+(x+reach)/13,5,3);
        Line(g,0x596878,-reach+2,-height+1,-reach+9,1,3);Line(g,0x536174,reach-8,-height+4,reach-15,1,3);
        // One crystal at half the reach on the ground, 6 to 16 long and 4 wide.
        Prism(g,reach/2,1,Pick(seed,1777,6,16),4,tilt,0x75ACB4,false);break;
      case Biome.Snow:
        g.Shape(0x7F7A78,-reach,0,-reach+5,-height,reach/2,-height-4,reach,0);
        g.Shape(0xD0DFE4,-reach-4,-height+2,-reach+5,-height-4,reach/2,-height-9,reach+2,-height+1,reach-6,-height+3,-reach+3,-height+5);
        Line(g,0xE6EEED,-reach+4,-height-4,reach/2,-height-9,1);
        Frame(g,tilt-4,-height+4,10,height-4,0x5D6065,0x52616B);
        // The bank's reach is capped at 17 even when the structure is wider.
        Snowbank(g,seed,Math.Min(17,reach),6);break;
      case Biome.Clouds:MarbleRuin(g,seed);
        for(int x=-reach;x<reach;x+=Pick(seed,1783+x,14,22)){int y=-height+Pick(seed,1787+x,-4,2);
          g.Shape(0x929FAE,x-3,1,x+tilt-3,y,x+tilt+3,y+2,x+4,1);
          g.Box(0xC1C8C8,x+tilt-4,y,9,2);Line(g,0xB5BEC1,x-1,0,x+tilt-1,y+2,1);}
        break;
      }
    }
    /// <summary>
    /// Draws one 1-px column at screen x of a far backdrop layer, weighted by how strongly the
    /// biome applies there; weights at or below 0.003 skip all work.
    /// </summary>
    internal static void RegionalBackdrop(Grove.Pixels g,Biome biome,int camera,int x,double time,double weight){
      // world is the column's unscaled position; most layers instead sample camera times a factor
      // below 1 plus x, so they scroll slower than the camera.
      if(weight<=.003)return;double world=camera+x;
      int y;double wave;int top,ledge;
      switch(biome){
      // Snow ridges use parallax 0.44; a Terrain value of 0 gives y=30, and the fill runs down to
      // row 60.
      case Biome.Snow:y=30+(int)(SceneryField.Terrain(camera*.44+x,144,1973)*23);
        g.Box(Translucent(0xC7DBE5,weight*.6),x,y,1,61-y);
        if(SceneryField.Perlin(camera*.44+x,18,1979)>.13)g.Box(Translucent(0x759BAE,weight*.52),x,y+3,1,12);
        break;
      case Biome.Railway:y=45+(int)(SceneryField.Terrain(camera*.61+x,190,2017)*12);
        g.Box(Translucent(0xB1AD80,weight*.78),x,y,1,59-y);g.Box(Translucent(0x747C64,weight*.62),x,y+4,1,1);
        g.Box(Translucent(0x616D66,weight),x,55,1,2);g.Box(Translucent(0xC4B19A,weight*.54),x,55,1,1);break;
      // Each integer column of the 0.59-parallax layer gets its own seed, so a stalk stays
      // attached to its column as the camera moves; one Unit draw in four (below 0.25) draws a
      // stalk.
      case Biome.Bamboo:y=26+(int)(SceneryField.Terrain(camera*.59+x,115,2039)*18);int seed=SceneryField.Seed((int)(camera*.59+x),2043);
        if(SceneryField.Unit(seed,7)<.25)g.Box(Translucent(0x547E74,weight*.52),x,y+Pick(seed,31,-8,8),1,29);
        // Subtracting time*1.6 from the sample position makes the low grass band drift on its own.
        int sasa=49+(int)(SceneryField.Terrain(camera*.72+x-time*1.6,90,2033)*12);
        g.Box(Translucent(0xB7D2BF,weight*.29),x,sasa,1,6);g.Box(Translucent(0x9AC5AF,weight*.23),x,sasa+3,1,8);break;
      // A fixed water band from row 44 to 63 with a one-row highlight at its top; the waves below
      // scroll with time.
      case Biome.Coast:g.Box(Translucent(0x709DAA,weight),x,44,1,20);g.Box(Translucent(0xC1D4CB,weight*.75),x,44,1,1);
        wave=SceneryField.Terrain(world-time*3.5,122,2053);top=50+(int)(wave*6);
        if(wave>-.24)g.Box(Translucent(0xA5C5C4,weight*.53),x,top,1,1);
        if(SceneryField.Perlin(world+time*3,47,2063)>.18)g.Box(Translucent(0xC1D3C1,weight*.52),x,top+8,1,1);break;
      case Biome.Sakura:y=45+(int)(SceneryField.Terrain(camera*.47+x-time,158,2069)*18);
        g.Box(Translucent(0xE0C3C8,weight*.52),x,y,1,7);g.Box(Translucent(0xC6A6B5,weight*.36),x,y+4,1,10);break;
      case Biome.Clouds:y=48+(int)(SceneryField.Terrain(camera*.67+x-time*2.1,126,2081)*15);
        g.Box(Translucent(0xDCE5E7,weight*.86),x,y,1,65-y);g.Box(Translucent(0xB7C6D7,weight*.61),x,y+4,1,4);break;
      case Biome.Flowers:y=45+(int)(SceneryField.Terrain(camera*.66+x,217,2087)*22);
        wave=SceneryField.Perlin(world,206,2099);g.Box(Translucent(wave>.11?0xBEA3BF:0xC5B685,weight*.73),x,y,1,62-y);
        // Blossom dots fall 2, 5 and 10 rows below the ridge (step²+1) and are skipped at row 63
        // or lower.
        for(int step=1;step<=3;step++){int blossom=y+step*step+1;if(blossom<63&&SceneryField.Perlin(world,36,2101+step)>-.22)g.Box(Translucent(step==2?0x8B8AA1:0xC6A4BD,weight*.71),x,blossom,1,1);}
        break;
      case Biome.Cave:ledge=19+(int)(SceneryField.Terrain(camera*.87+x,91,2113)*32);
        // The first box darkens the whole column from the top, then the wall and ledge layers are
        // drawn over it.
        g.Box(Translucent(0x162433,weight),x,0,1,94);g.Box(Translucent(0x2E4352,weight),x,ledge,1,63-ledge);g.Box(Translucent(0x3A5260,weight*.72),x,ledge+5,1,1);
        y=35+(int)(SceneryField.Terrain(camera*.72+x,143,2131)*21);
        g.Box(Translucent(0x233547,weight*.94),x,y,1,65-y);
        if(SceneryField.Perlin(world,32,2141)>.23)g.Box(Translucent(0x647F8E,weight*.48),x,ledge+2,1,1);
        break;
      }
    }
    /// <summary>
    /// Draws far-off features at SceneryField Cloud sites near the view, each in the biome found at
    /// the site.
    /// </summary>
    internal static void DistantDetails(Grove.Pixels g,int camera,int width){
      double worldCenter=camera+width/2.0;
      // The search band reaches a full width plus 95 px past the centre in both directions, wider
      // than the view, so sites near the edges are found.
      foreach(SceneryField.Site item in SceneryField.Between(SceneryField.Kind.Cloud,worldCenter-width-95,worldCenter+width+95)){
        // The site's offset from the view centre is scaled by 0.58 for parallax; with width 160
        // and an offset of 100 the feature lands at 80+58=138.
        Biome biome=Biomes.At(item.X);int x=width/2+(int)Math.Round(Route.Offset(worldCenter,item.X)*.58);
        // Features more than 65 px outside the view are skipped, as are columns whose climate
        // weight is below 0.17.
        if(x<-65||x>width+65)continue;
        double weight=WorldTerrain.Climate(camera+x,biome);if(weight<.17)continue;int seed=item.Seed;
        // Clouds draws a floating island with pillars and a roof, all faded by weight.
        if(biome==Biome.Clouds){
          int y=Pick(seed,13,30,58),halfWidth=Pick(seed,15,18,39);
          g.Shape(Translucent(0x879BB8,weight*.83),x-halfWidth,y,x-halfWidth/2,y-5,x+halfWidth/2,y-6,x+halfWidth,y-2,x+halfWidth/3,y+8,x+4,y+18,x-halfWidth/2,y+10);
          g.Box(Translucent(0xD1D0C7,weight),x-halfWidth/2,y-6,halfWidth,3);
          for(int slot=0,count=Pick(seed,17,3,5);slot<count;slot++)g.Box(Translucent(0x8397AD,weight),x-halfWidth/2+slot*6,y-14,2,9);
          g.Shape(Translucent(0x9BA9BE,weight),x-halfWidth/2-4,y-14,x-3,y-23,x+halfWidth/2+3,y-14);
        } else if(biome==Biome.Railway){
          // Railway towers are opaque, with colour blended by weight via SceneryInk.Mix instead of
          // alpha; high 22 to 32 sets the top.
          int high=Pick(seed,21,22,32),span=Pick(seed,27,10,20),color=SceneryInk.Mix(0x9DAAA0,0x5F756F,weight);
          Line(g,color,x-span/3,52,x-2,high,1);Line(g,color,x+span/3,52,x+2,high,1);
          Line(g,color,x-span,high+4,x+span,high+4,1);Line(g,color,x-span/2,high+10,x+span/2,high+10,1);
          Line(g,color,x-span/4,high+15,x+span/4,48,1);Line(g,color,x+span/4,high+15,x-span/4,48,1);
        } else if(biome==Biome.Coast&&Pick(seed,51,0,4)==0){
          int high=Pick(seed,53,46,52),span=Pick(seed,59,7,17);
          g.Shape(Translucent(0x546E7A,weight*.84),x-span,high,x-span/3,high-3,x+1,high-2,x+span,high);
          g.Box(Translucent(0xA4BFBA,weight*.65),x-span-3,high,span*2+7,1);
        }
      }
    }
    private static void TidalShelf(Grove.Pixels g,int seed){
      // The shelf is 6 to 18 rows high and spans ±16 to 29 px; the rock colour varies by two
      // seeded tone offsets.
      int high=Pick(seed,31,6,18),span=Pick(seed,37,16,29);
      int rock=SceneryInk.Tone(0x526D75,Pick(seed,43,-11,13),Pick(seed,47,-12,12));
      g.Shape(rock,-span,4,-span+5,-high/2,-span/3,-high,4,-high+2,span-7,-high/3,span,2,9,6);
      // The lighter cap reuses the top vertices of the base polygon so it lines up exactly.
      g.Shape(SceneryInk.Tone(rock,29,-3),-span+5,-high/2,-span/3,-high,4,-high+2,span-7,-high/3,4,-high/3);
      // 3 to 8 dashes fall inside the shelf, kept 5 or 6 px in from its ends.
      for(int slot=0,count=Pick(seed,53,3,8);slot<count;slot++)
        g.Box(0x879180,Pick(seed,59+slot,-span+6,span-5),Pick(seed,71+slot,-high/3,3),Pick(seed,89+slot,1,5),1);
      g.Box(0x9DB8A8,-span+3,4,span/2,1);
    }
    private static void RailwayHardware(Grove.Pixels g,int seed){
      // Pole height 22 to 44 and top lean -4 to 4 are picked before the branch, so their salts
      // stay fixed for both shapes.
      int high=Pick(seed,113,22,44),top=Pick(seed,117,-4,4);
      // When UtilityPole is false a ground cabinet is drawn instead and the method returns.
      if(!UtilityPole(seed)){
        Frame(g,-11,-15,21,13,0x52645A,0x86948B);g.Box(0xB9B09C,-10,-15,16,2);
        g.Box(0x60655A,-3,-9,7,3);g.Box(0xD5A478,-2,-10,2,2);return;
      }
      // The pole runs from (0,PoleBase) to the leaning top with width PoleWidth, the values
      // RegionalFootRows reports.
      Line(g,0x584E48,0,PoleBase,top,-high,PoleWidth);Line(g,0x947E64,1,-1,top+1,-high+1,1);
      Line(g,0x705E53,top-9,-high+7,top+11,-high+4,2);
      for(int slot=0,count=Pick(seed,123,2,4);slot<count;slot++){
        // 2 to 4 insulators 5 px apart along the crossarm, each nudged by ±1 px and raised half a
        // row per pair.
        int x=top-7+slot*5+Pick(seed,131+slot,-1,1);
        g.Box(0xC4C5AE,x,-high+3-slot/2,2,3);
      }
      Line(g,0x768580,top-8,-high+5,top-26,-high+9,1);
      Line(g,0x768580,top+10,-high+4,top+28,-high+9,1);
    }
    /// <summary>
    /// Four of the five Pick values give a pole; only 0 gives the cabinet.
    /// </summary>
    private static bool UtilityPole(int seed){return Pick(seed,119,0,4)!=0;}
    private static int CherryFootRows(int seed,int height){
      // Mirrors WeepingCherry's trunk curve: same start (-3,1), same tilt salt 149, the same
      // -height end and width 13 above height 43, else 7.
      return SceneryInk.CurveFootRows(-3,1,Pick(seed,149,-11,10),-height,height>43?13:7);
    }
    private static void WeepingCherry(Grove.Pixels g,int seed,int h,int count){
      // The top of the trunk leans -11 to 10 px; the same salt is replayed by CherryFootRows.
      int tilt=Pick(seed,149,-11,10);
      int bark=SceneryInk.Tone(0x65566B,Pick(seed,151,-12,14),0);
      SceneryInk.Curve(g,bark,-3,1,-10,-h/2,tilt,-h,h>43?13:7);
      SceneryInk.Curve(g,0x9B7D87,-1,-1,-7,-h/3,tilt,-h+8,2);
      // Each cluster is placed around the crown, gets a branch curve from the trunk's middle, a
      // crown of radius 5 up to 10 or 13, and a hanging strand 6 to 17 rows long.
      for(int slot=0;slot<count;slot++){
        int x=tilt+Pick(seed,157+slot,-h/2-7,h/2+7);
        // Cluster centres sit from 3 rows above the top down to a quarter of the height below it.
        int centerY=-h+Pick(seed,171+slot,-3,h/4);
        int radius=Pick(seed,191+slot,5,h>43?13:10);
        SceneryInk.Curve(g,bark,tilt/2,-h/2,x*.36,-h+4,x,centerY,Pick(seed,211+slot,2,4));
        int pink=SceneryInk.Tone(0xD995B5,Pick(seed,239+slot,-28,26),Pick(seed,257+slot,-10,13));
        SceneryInk.Crown(g,SceneryField.Seed(seed,271+slot),x,centerY,radius,pink);
        int length=Pick(seed,281+slot,6,17);
        SceneryInk.Curve(g,pink,x,centerY,x-1,centerY+length/2,x-4,centerY+length,2);
        g.Box(0xF2C5D3,x-4,centerY+length,2,1);
      }
    }
    /// <summary>
    /// Draws 3 to 7 bamboo stems from origin, rooted at row ground; sway adds to every stem's bend,
    /// and silhouette swaps the base colour for the darker one.
    /// </summary>
    private static void BambooBrake(Grove.Pixels g,int seed,int origin,int ground,double sway,bool silhouette){
      int x=origin+Pick(seed,283,-19,-8);
      for(int slot=0,count=Pick(seed,293,3,7);slot<count;slot++){
        // The first stem starts 19 to 8 px left of origin plus 3 to 7, and each later stem adds
        // another 3 to 7.
        x+=Pick(seed,307+slot,3,7);
        int top=Pick(seed,331+slot,25,58);
        int bend=Pick(seed,349+slot,-8,8)+(int)sway;
        int stem=SceneryInk.Tone(silhouette?0x274840:0x678451,Pick(seed,367+slot,-18,15),3);
        Line(g,stem,x,ground,x+bend,ground-top,Pick(seed,379+slot,2,4));
        Line(g,SceneryInk.Tone(stem,32,-5),x+1,ground,x+bend+1,ground-top+2,1);
        // Joints start 4 to 9 rows up and repeat every 6 to 12 rows, with the step salted by y,
        // until 3 rows below the top.
        for(int y=Pick(seed,383+slot,4,9);y<top-3;y+=Pick(seed,397+slot+y,6,12)){
          // Joints follow the stem's lean in proportion to height: bend 6, top 40, y 20 gives
          // 6*20/40=3.
          int joint=x+bend*y/top;
          g.Box(SceneryInk.Tone(stem,42,3),joint-1,ground-y,4,1);
          // Leaf pairs appear only above half height, on two of Pick's three values.
          if(y>top/2&&Pick(seed,409+y+slot,0,2)>0){
            // Maps 0 or 1 to -1 or 1; the salt omits slot, so every stem picks the same side at a
            // given height.
            int direction=Pick(seed,419+y,0,1)*2-1;
            g.Sprite(joint,ground-y,direction,stem,0,0,10,-5,15,-3,7,0);
            g.Sprite(joint,ground-y-1,-direction,SceneryInk.Tone(stem,23,-1),0,0,7,-8,11,-7,5,-2);
          }
        }
      }
    }
    private static void CrystalBed(Grove.Pixels g,int seed,int height,bool hanging){
      // The bed starts 10 to 19 px left of centre and each of 4 to 8 crystals moves right 3 to 8
      // px.
      int x=-Pick(seed,433,10,19);
      for(int slot=0,count=Pick(seed,439,4,8);slot<count;slot++){
        x+=Pick(seed,443+slot,3,8);
        // Width is at least 2 and at most max(3,length/5), so short crystals stay 2 to 3 wide.
        int length=Pick(seed,457+slot,5,height),width=Pick(seed,467+slot,2,Math.Max(3,length/5));
        int ink=Pick(seed,479+slot,0,2)==0?0x9E91CF:0x72B8C0;
        // Hanging beds are moved 65 rows up and drawn pointing down.
        int baseY=Pick(seed,491+slot,-1,4)+(hanging?-65:0);
        Prism(g,x,baseY,length,width,Pick(seed,503+slot,-5,5),ink,hanging);
      }
    }
    private static void Prism(Grove.Pixels g,int x,int y,int h,int w,int lean,int ink,bool hanging){
      // tip is the signed length, up for standing and down for hanging; shoulder is four fifths of
      // it by integer division, so h=20 standing gives tip -20 and shoulder -16.
      int tip=hanging?h:-h,shoulder=tip*4/5;
      // The shaded full outline is drawn first, then the base-colour left face over it, then two
      // edge highlights and a faint sheen.
      g.Shape(SceneryInk.Tone(ink,-25,4),x-w,y,x-w+lean,y+shoulder,x+lean,y+tip,x+w+lean,y+shoulder,x+w,y);
      g.Shape(ink,x-w,y,x-w+lean,y+shoulder,x+lean,y+tip,x+lean/3,y);
      Line(g,SceneryInk.Tone(ink,53,-7),x-w+lean+1,y+shoulder,x+lean,y+tip,1);
      Line(g,SceneryInk.Tone(ink,28,-15),x-w+2,y,x-w+lean+1,y+shoulder,1);
      g.Shape(Translucent(0xC5EEE9,.18),x-w+2,y+tip/3,x+1,y+tip/2,x+w+lean,y+tip*2/3,x+1,y+tip/4);
    }
    /// <summary>
    /// Lays 3 to 6 mounds left to right starting at -reach, each up to reach wide and 2 to rise
    /// rows high.
    /// </summary>
    private static void Snowbank(Grove.Pixels g,int seed,int reach,int rise){
      int x=-reach;
      for(int slot=0,count=Pick(seed,509,3,6);slot<count;slot++){
        // When reach is below 4 the width range's minimum exceeds its maximum; every call in this
        // class passes 6 or more.
        x+=Pick(seed,521+slot,3,7);int width=Pick(seed,541+slot,4,reach);
        int high=Pick(seed,557+slot,2,rise),slant=Pick(seed,569+slot,-4,5);
        g.Shape(0x8CAAB8,x-width,1,x-width/2,-high/2,x+slant,-high,x+width/2,-high+2,x+width,1,x+width/3,3);
        g.Shape(SceneryInk.Tone(0xE1EBED,Pick(seed,577+slot,-9,9),0),x-width,1,x-width/2,-high/2,x+slant,-high,x+width/2,-high+2,x+width-2,-1,x+2,0);
        // Every other mound gets an upward icicle prism when taller than 5, so calls with rise 5
        // or less never get one.
        if(slot%2==0&&high>5)Prism(g,x+2,-2,high+3,2,slant,0x99BBCE,false);
      }
    }
    internal static void SnowPine(Grove.Pixels g,int seed,int shade){
      // The trunk leans -8 to 8 px over a height of 28 to 53.
      int lean=Pick(seed,797,-8,8),height=Pick(seed,809,28,53);
      Line(g,SceneryInk.Tone(0x665F5B,shade,0),0,SnowPineBase,lean,-height,SnowPineWidth);
      for(int slot=0,count=Pick(seed,813,4,6);slot<count;slot++){
        // Tiers are spaced evenly from 9 below the top; x follows the trunk's lean. With height
        // 40, count 5 and lean 8, tier 0 sits at y=-31, x=8*41/40=8, and tier 4 at y=-11, x=4.
        int y=-height+9+(height-15)*slot/count,x=lean*(10-y)/height;
        // Each lower tier adds 2 px to both sides, so the tree widens toward the ground.
        int left=Pick(seed,821+slot,3,8)+slot*2,right=Pick(seed,829+slot,4,10)+slot*2;
        int dark=SceneryInk.Tone(0x567A71,shade+Pick(seed,839+slot,-18,13),0);
        int light=SceneryInk.Tone(0xC8DADF,shade+Pick(seed,853+slot,-14,13),0);
        g.Shape(dark,x,y-10,x-left,y+4,x-4,y+3,x,y+5,x+right,y+4);
        g.Shape(light,x,y-10,x-left+1,y+2,x-3,y-1,x,y,x+right-1,y+2);
        g.Box(SceneryInk.Tone(light,15,-2),x-left+2,y+1,Math.Max(2,left/2),1);
      }
    }
    private static void MarbleRuin(Grove.Pixels g,int seed){
      // Slab half-width 10 to 26 and the longest column 9 to 28.
      int reach=Pick(seed,587,10,26),top=Pick(seed,599,9,28);
      g.Shape(0x8896AA,-reach,0,-reach+2,-6,reach-2,-7,reach,-3,reach-4,1,5,8,-5,7);
      g.Shape(0xCFD4D5,-reach,0,-reach+2,-6,reach-2,-7,reach,-3,6,0);
      // Columns step 6 to 12 px from 6 in; columns longer than 14 get a capital box.
      for(int x=-reach+6;x<reach-2;x+=Pick(seed,601+x,6,12)){
        int length=Pick(seed,613+x,5,top),lean=Pick(seed,617+x,-3,3);
        g.Shape(0x8998A0,x,-5,x+lean,-length,x+lean+4,-length-1,x+6,-5);
        Line(g,0xE1DBC8,x+1,-5,x+lean+1,-length+1,1);
        if(length>14)g.Box(0xD6CFC4,x+lean-1,-length,7,2);
      }
      Line(g,0x7B9B82,-reach/2,-3,-reach/2-4,9,1);g.Box(0xA1AD85,-reach/2-4,4,4,1);
    }
    private static void FlowerDrift(Grove.Pixels g,int seed,double time,double bend,int width,bool taller){
      // One of four petal colours is used for the whole drift; variety 0 draws box blossoms and
      // the others a four-point shape with a centre dot.
      int variety=Pick(seed,641,0,3);
      int petal=variety==2?0xE4BE72:variety==1?0xE8A9AD:variety==0?0xAF92CB:0xE2DDBB;
      // 6 to 13 stems within ±width; taller allows heights up to 15 instead of 11.
      int count=Pick(seed,643,6,13);
      for(int index=0;index<count;index++){
        int x=Pick(seed,647+index,-width,width),height=Pick(seed,661+index,3,taller?15:11);
        // The top sways by sin(time*1.45+index+seed%17)*2 plus bend*7; with time and bend 0 the
        // sine term still offsets each top by up to 2 px, so static drifts lean unevenly.
        int topX=x+Pick(seed,677+index,-3,3)+(int)Math.Round(Math.Sin(time*1.45+index+seed%17)*2+bend*7);
        // Bending lowers the flower top by |bend|*2 rows.
        int topY=-height+(int)(Math.Abs(bend)*2);
        Line(g,0x637B51,x,0,topX,topY,1);g.Shape(0x849766,x,-1,x-4,-4,x,-3,x+1,0);
        int color=SceneryInk.Tone(petal,Pick(seed,691+index,-18,15),Pick(seed,709+index,-7,5));
        if(variety==0){g.Box(color,topX-1,topY-2,3,4);g.Box(SceneryInk.Tone(color,21,1),topX,topY-3,1,2);}
        else {g.Shape(color,topX-2,topY-2,topX+2,topY-2,topX+1,topY+1,topX-1,topY+1);
          g.Box(0xE3C891,topX,topY-1,1,1);}
      }
    }
    /// <summary>
    /// Draws small ground growth for a biome and returns whether anything was drawn; variant 0 to 4
    /// gates some biomes.
    /// </summary>
    internal static bool RegionalGrowth(Grove.Pixels g,Biome biome,int seed,double time,double bend){
      int variant=Pick(seed,733,0,4);
      switch(biome){
        case Biome.Flowers:
          FlowerDrift(g,seed,time,bend,7,false);return true;
        case Biome.Snow:
          // Called with rise 5, so no icicle prisms appear; variants 2 to 4 add a sprig.
          Snowbank(g,seed,6,5);
          if(variant>1){int x=(int)Math.Round(Math.Sin(time*1.9+variant)+bend*2);
            Line(g,0x79939E,0,0,x,-7-variant,1);Line(g,0xC6D4D9,0,-3,x-4,-6,1);
            g.Box(0xE9F1F1,x-1,-7-variant,3,1);}
          return true;
        case Biome.Coast:
          // Coast draws pebbles only for variants 0 and 1.
          if(variant>1)return false;
          for(int slot=0;slot<3;slot++){
            int x=Pick(seed,739+slot,-7,7),y=Pick(seed,751+slot,-2,2);
            g.Shape(0xBBB6A0,x-2,y,x-2,y-2,x,y-3,x+3,y-2,x+2,y+1);
            Line(g,0xE6D5BB,x-1,y-2,x+1,y,1);}
          return true;
        case Biome.Cave:
          CrystalBed(g,seed,10,false);return true;
        case Biome.Sakura:
          for(int slot=0;slot<5;slot++){
            int x=Pick(seed,757+slot,-9,9),y=Pick(seed,761+slot,-2,2);
            // Only the first petal reacts to strong bend, moving with it and lifting 4 rows.
            if(slot==0&&Math.Abs(bend)>.16){x+=(int)(bend*7);y-=4;}
            g.Box(slot%2==0?0xD9A3B8:0xE9BDC9,x,y,Pick(seed,769+slot,1,3),1);}
          return true;
        case Biome.Bamboo:
          // Bamboo shoots appear for variants 3 and 4 only; Clouds below draws for variants 0 to
          // 2.
          if(variant<3)return false;
          for(int slot=0;slot<3;slot++){
            int x=Pick(seed,773+slot,-8,8),h=Pick(seed,787+slot,4,10);
            g.Shape(0x758C63,x-3,0,x-2,-h/2,x+1,-h,x+3,-h/3,x+3,0);
            Line(g,0xC6B77D,x-2,-2,x+2,-h/2,1);}
          return true;
        case Biome.Clouds:
          if(variant>2)return false;
          g.Shape(0x969FAF,-6,0,-3,-4,4,-5,6,-2,3,0);
          g.Box(0xD3D1C2,-4,-4,6,1);
          SceneryInk.Curve(g,0x829C77,1,-1,2,2,3+Math.Sin(time*2+seed%31)*2+bend*3,7,1);
          return true;
      }
      return false;
    }
    /// <summary>
    /// Draws a foreground piece per biome and returns whether it drew; shade shifts tones for the
    /// silhouette pieces.
    /// </summary>
    internal static bool RegionalForeground(Grove.Pixels g,Biome biome,int seed,double time,int shade){
      switch(biome){
      case Biome.Bamboo:BambooBrake(g,seed,0,0,Math.Sin(time*.9+seed%19)*3,true);return true;
      case Biome.Snow:SnowPine(g,seed,shade-15);return true;
      // Half the Coast seeds (Pick value 0) draw nothing.
      case Biome.Coast:if(Pick(seed,821,0,1)==0)return false;TidalShelf(g,seed);return true;
      case Biome.Cave:CrystalBed(g,seed,43,false);return true;
      case Biome.Flowers:FlowerDrift(g,seed,time,0,19,true);return true;
      case Biome.Clouds:MarbleRuin(g,seed);return true;
      case Biome.Railway:RailwayHardware(g,seed);return true;
      case Biome.Sakura:
        int tilt=Pick(seed,823,-8,8);
        // The trunk uses CherrySilhouetteWidth, the width RegionalFootRows reports for Sakura
        // silhouettes.
        SceneryInk.Curve(g,SceneryInk.Tone(0x514552,shade,0),tilt,0,tilt+4,-29,tilt-9,-58,CherrySilhouetteWidth);
        SceneryInk.Curve(g,SceneryInk.Tone(0x6C4D62,shade,0),tilt,-38,tilt+12,-44,tilt+30,-53,4);
        SceneryInk.Crown(g,seed,tilt+25,-53,15,SceneryInk.Tone(0xAD748F,shade,0));
        // XORing the seed gives the second crown a different pattern from the first.
        SceneryInk.Crown(g,seed^0x189,tilt-13,-58,13,SceneryInk.Tone(0x9C6687,shade,0));
        return true;
      }
      return false;
    }
    private static void Coast(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        g.Shape(0xA8977D,-46,6,-22,-1,9,-5,37,1,44,6,14,10,-27,9);
        SceneryInk.Curve(g,0x533E3B,6,-32,-3,-14,-8,-1,7);
        Line(g,0xAD775C,7,-31,-6,-6,2);Line(g,0x96664F,-13,-26,13,-16,5);
        Ring(g,0x74554C,7,-36,5);
        g.Shape(0x865E4E,-34,-18,-18,-11,-21,-8,-12,-4,7,-3,19,-8,20,-13,32,-19,30,-6,11,3,-12,5,-28,0);
        Line(g,0xBD8C68,-26,-7,-12,-1,2);Line(g,0xB68A66,8,0,24,-8,1);
        SceneryInk.Curve(g,0x79805E,10,-26,-18,-14,15,1,2);
        // 17 two-pixel specks scattered over the area, every third one in the lighter colour.
        for(int x=0;x<17;x++)g.Box(x%3==0?0xE6D7BA:0xAA8064,Pick(seed,901+x,-35,37),Pick(seed,923+x,-5,7),2,1);
        break;
      case 1:
        TidalShelf(g,seed);Dock(g,-47,-2,39);
        g.Shape(0x965953,-13,-3,-9,-48,8,-48,14,-3);
        // Six bands from y -10 rising 7 rows each, widths 13, 13, 12, 12, 11, 11, alternating
        // colours with a shaded right third and lit left edge; CoastMotion lights the lamp room at
        // the top.
        for(int step=0;step<6;step++){int y=-10-step*7,width=13-step/2,color=step%2==0?0xDCD8C3:0xAF6459;g.Box(color,-width,y,2*width,6);g.Box(SceneryInk.Tone(color,-22,4),width/3,y,width*2/3,6);g.Box(SceneryInk.Tone(color,19,-4),-width,y,2,6);}
        Frame(g,-12,-53,24,12,0x4D5B63,0xAEBDB8);g.Box(0x70868A,-4,-52,2,10);g.Box(0x70868A,5,-52,2,10);
        g.Box(0x3F5058,-16,-43,32,3);for(int x=-15;x<=15;x+=5)g.Box(0x52666A,x,-47,1,5);
        Roof(g,-15,-54,30,9,0x834E50);Line(g,0xAB7966,-13,-54,-1,-62,1);
        Frame(g,-4,-14,9,11,0x9A6457,0x534F4B);g.Box(0xC4A076,2,-9,1,1);
        break;
      case 2:
        g.Shape(0x7C9694,-62,5,-45,-1,-1,-4,47,-3,68,4,37,8,-36,7);
        Line(g,0xAA9F89,-55,-1,49,-6,3);
        // Ten curved stakes 8 px apart, tallest (30) at x=5 and 3 rows shorter per step away.
        for(int x=0;x<10;x++){int root=-46+x*8+Pick(seed,949+x,-2,2),high=30-Math.Abs(5-x)*3,tone=SceneryInk.Tone(0xDFD6B9,Pick(seed,967+x,-12,9),0);
          SceneryInk.Curve(g,0xA89480,root,0,root-14,-high,root+6,-high,3);
          SceneryInk.Curve(g,tone,root-1,-2,root-13,-high-2,root+6,-high-1,2);
          g.Box(0xE7DBBF,root+5,-high-1,3,1);}
        g.Shape(0xD7CCAD,30,-13,41,-20,64,-14,76,-9,71,-6,50,-4,33,-6);
        g.Shape(0xB6AA91,33,-8,45,-10,72,-8,64,-1,49,2,36,-3);
        g.Box(0x5A6663,47,-14,5,3);Line(g,0x9F947F,47,-7,70,-6,1);
        break;
      default:
        Dock(g,-47,0,94);
        Line(g,0x66534B,-39,2,-36,-35,5);Line(g,0x755A4E,40,3,37,-35,5);
        Line(g,0x9B7B5E,-43,-34,43,-37,4);Line(g,0xC09A73,-43,-35,43,-38,1);
        // Eight floats on the beam at FloatX positions; CoastMotion hangs its strands from the
        // same positions.
        for(int i=0;i<8;i++){int x=FloatX(seed,i);g.Box(0x5D5750,x-1,-37,3,4);}
        break;
      }
    }
    /// <summary>
    /// -31+i*9 jittered ±2 gives positions from about -31 to 32 for i 0 to 7.
    /// </summary>
    private static int FloatX(int seed,int i){return -31+i*9+Pick(seed,977+i,-2,2);}
    private static void Snow(Grove.Pixels g,int slot,int seed){
      // Every Snow landmark starts with the same seeded bank.
      Snowbank(g,seed,22,6);
      switch(slot){
      case 0:
        Frame(g,-12,-45,24,45,0x9F4647,0x6D9AA7);g.Box(0xCE6B60,-12,-44,3,42);g.Box(0x7B3D47,10,-44,3,44);
        for(int y=-36;y<-10;y+=8){g.Box(0xA8C4C9,-7,y,15,5);Line(g,0xE1EEEB,-7,y+4,-1,y,1);g.Box(0xC47768,-1,y,2,6);}
        g.Box(0x633944,-8,-12,17,12);g.Box(0xD9B284,6,-17,2,4);
        g.Shape(0xE3EDF0,-15,-43,-14,-48,-6,-50,3,-49,12,-48,15,-44);g.Box(0x9E6372,-9,-40,18,2);
        // seed^0x137 gives the second bank a different layout from the first.
        Snowbank(g,seed^0x137,12,4);break;
      case 1:
        g.Shape(0x7295AD,-67,2,-58,-34,-45,-54,-30,-46,-15,-59,-2,-62,16,-52,29,-57,43,-42,59,-47,69,-29,73,1);
        // Eleven peaks 11 px apart, each 24 to 49 high, alternating two tones.
        for(int x=0;x<11;x++){int left=-57+x*11+Pick(seed,991+x,-3,3),peak=Pick(seed,1009+x,24,49);
          g.Shape(x%2==0?0x98B9CA:0xACCCDA,left-9,0,left-5,-peak,left+1,-peak-4,left+7,-peak+5,left+8,-peak/3);
          Line(g,0xC7E2E7,left-5,-peak,left-7,-peak/3,1);}
        SceneryInk.Curve(g,0xC6D8D6,-46,-8,-15,-20,35,-12,5);
        for(int x=0;x<7;x++){int drift=-41+x*10,peak=20+Pick(seed,1021+x,2,15);
          SceneryInk.Curve(g,0xD8E2D9,drift,-13,drift-10,-peak,drift+3,-peak+2,3);}
        g.Shape(0xDCE6DE,24,-17,25,-30,34,-36,51,-33,58,-25,51,-17,36,-14);
        g.Box(0x6C8F9C,43,-28,7,5);SceneryInk.Curve(g,0xDFE5D6,54,-23,57,-13,64,-15,2);
        g.Shape(Translucent(0xC1E2E9,.32),-58,-3,-37,-16,-22,-11,-2,-25,16,-20,35,-31,62,-25,67,2);break;
      case 2:
        g.Shape(0x7D958F,-42,-3,-33,-12,-13,-15,21,-14,34,-9,43,0,32,8,-34,9);
        g.Shape(0x7FB3B9,-35,-3,-29,-9,-13,-11,24,-10,35,-4,30,4,-29,5);
        for(int x=0;x<12;x++){int px=-36+x*6+Pick(seed,1031+x,-2,2),py=Pick(seed,1049+x,4,8);
          g.Shape(x%2==0?0xBBC9C5:0x94ABA9,px-4,py,px-3,py-4,px+3,py-4,px+5,py);}
        for(int i=-1;i<=1;i++){int x=i*15+Pick(seed,1061+i,-2,2),y=-7+Math.Abs(i)*2;
          Disk(g,x,y,6,0x8F7972);Disk(g,x-2,y,4,0xB59886);
          g.Box(0x574D4D,x-3,y+1,2,1);g.Box(0x574D4D,x+1,y+1,2,1);g.Box(0xE8EFEB,x-4,y-6,7,2);}
        break;
      default:
        // The light roof overlays the cabin's own dark roof with a wider, taller triangle;
        // SnowMotion lights the two windows and releases smoke above the chimney at night.
        Cabin(g,-25,-29,52,29,0x8D766D);Roof(g,-33,-30,67,23,0xC9DCE1);Line(g,0xE8F0ED,-31,-31,-1,-52,2);
        Line(g,0x7E98A6,1,-50,30,-31,2);Frame(g,-19,-17,13,12,0x574B4C,0x889DA2);Frame(g,8,-18,11,12,0x574B4C,0x889DA2);
        g.Box(0x7E777A,17,-48,8,16);g.Box(0xC9D6D8,16,-49,10,2);Line(g,0x6B625B,-7,-39,-1,-55,3);Line(g,0x6B625B,7,-43,-1,-55,2);
        Line(g,0xAC805F,-10,-52,13,-64,5);Line(g,0xDABA83,-11,-54,13,-66,2);g.Box(0x748B8E,12,-67,3,6);
        break;
      }
    }
    private static void Railway(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        g.Shape(0x77877E,-23,1,-16,-3,17,-3,23,1,14,4,-15,4);
        Frame(g,-14,-39,29,39,0x455E5D,0x7A9A8E);g.Box(0xB6C5B1,-13,-39,26,2);g.Box(0x627C74,11,-35,4,33);
        Frame(g,-10,-34,17,24,0x4E6764,0xC7D5B8);
        // A 3-by-4 grid of small boxes in one of three seeded colours, with a rule under each row.
        for(int row=0;row<3;row++){int y=-30+row*6;for(int col=0;col<4;col++){int x=-8+col*3,t=Pick(seed,1087+row*7+col,0,2);g.Box(t==0?0xC69078:t==1?0x67999C:0xC6AE76,x,y,2,4);g.Box(0xE2D6B3,x,y,1,1);}g.Box(0x78988D,-9,y+4,14,1);}
        Frame(g,-9,-8,15,5,0x527067,0x344F50);g.Box(0xDBC794,9,-25,2,6);
        break;
      case 1:
        Dock(g,-47,-1,93);Porch(g,-37,-29,74,29,0x68584F);Roof(g,-45,-31,90,12,0x566E72);
        for(int x=-41;x<40;x+=Pick(seed,1103+x,4,7))Line(g,0x85918A,x,-31,x+2,-36,1);
        g.Box(0x847B6C,-34,-28,68,17);for(int x=-34;x<34;x+=6)g.Box(0x71665D,x,-26,1,12);
        Frame(g,-28,-25,10,10,0xAE9B81,0xCBB597);Frame(g,-16,-24,10,8,0x9C8D77,0x9BAB9B);
        Line(g,0x998276,-21,-7,22,-7,4);Line(g,0x665950,-19,-5,-18,0,2);Line(g,0x665950,20,-5,19,0,2);
        // The lantern at (28,-27) is where RailwayMotion's slot 1 glow is centred.
        Line(g,0xC2CCCA,-9,-9,11,-11,2);Line(g,0xA89B8D,11,-11,14,-10,1);Lantern(g,28,-27);
        break;
      case 2:
        // Two towers mirrored at x=±58, each with a diagonal brace, a cable line out to x=±75 and
        // seven steps.
        for(int side=-1;side<=1;side+=2){int x=side*58;Frame(g,x-4,-38,8,38,0x585854,0x737570);
          Line(g,0x966F5E,x-3,-34,x+3,-16,2);Line(g,0x6B5952,x,-39,side*75,-1,3);
          for(int i=0;i<7;i++)g.Box(0x9B8273,x+side*i*2-3,-34+i*5,7,1);}
        g.Box(0x4A585A,-64,-37,128,7);g.Box(0x90958A,-64,-37,128,2);Line(g,0x757E77,-63,-51,63,-51,2);
        // Truss diagonals every 15 px from -62 to 48 form Xs between the two chords.
        for(int x=-62;x<=48;x+=15){Line(g,0x848E88,x,-51,x+14,-37,2);Line(g,0x777D74,x,-37,x+14,-51,2);g.Box(0xA6745E,x+6,-45,3,3);}
        g.Box(0x544F4E,27,-30,6,4);
        break;
      default:
        g.Box(0x555B54,-17,-42,4,42);g.Box(0x8B8B7B,-15,-41,1,40);
        // The two disks at (-22,-35) and (-10,-35) are the lamps RailwaySignal lights.
        Frame(g,-28,-41,25,13,0x404B49,0x777B6B);Disk(g,-22,-35,4,0x503D40);Disk(g,-10,-35,4,0x503D40);
        Line(g,0x898C7C,-21,-45,-9,-50,3);Line(g,0xA29784,-10,-45,-23,-50,3);
        Frame(g,15,-12,10,12,0x69685A,0x9A8E7A);Line(g,0xD7CAB5,19,-10,24,-43,4);
        // Five short red segments climbing the diagonal pole, one per 6 rows.
        for(int x=0;x<5;x++)Line(g,0xB86556,20+x,-12-x*6,20+x,-15-x*6,3);
        break;
      }
    }
    /// <summary>
    /// Lantern x = -51+slot*24 ±6, giving about -51, -27, -3, 21 and 45; BambooMotion replays these
    /// to light the same lanterns.
    /// </summary>
    private static int StoneLanternX(int seed,int slot){return -51+slot*24+Pick(seed,1129+slot,-6,6);}
    /// <summary>
    /// Lantern tops sit 19 to 26 rows up; BambooMotion lights 4 rows below.
    /// </summary>
    private static int StoneLanternY(int seed,int slot){return -Pick(seed,1147+slot,19,26);}
    private static void Bamboo(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        for(int i=0;i<5;i++){int x=StoneLanternX(seed,i),y=StoneLanternY(seed,i);
          g.Shape(0x758779,x-9,-1,x-6,-5,x+4,-6,x+10,-1,x+7,2,x-6,2);
          g.Shape(0x9DA68B,x-3,-3,x-2,y+7,x+3,y+7,x+5,-4);
          Frame(g,x-5,y,11,9,0x778679,0x494F47);Roof(g,x-9,y,19,7,0x657B69);
          Line(g,0x9EA78A,x-7,y-1,x,y-5,1);g.Box(0x839B63,x+4,y-2,5,1);g.Box(0x708B61,x-7,-4,5,2);}
        break;
      case 1:
        g.Shape(0x63766B,-27,0,-21,-11,-12,-17,12,-16,20,-11,29,-1,21,4,-21,5);
        g.Shape(0x719F9B,-21,-3,-15,-9,10,-12,21,-6,17,-2,-7,1);
        g.Box(0x9BB9A5,-11,-7,23,1);Line(g,0x706459,-3,0,-3,-25,4);
        Line(g,0x9C8E6C,-20,-31,-10,-32,4);Line(g,0x79AB81,-21,-29,-21,-44,4);
        Line(g,0x839F79,-21,-30,-11,-28,3);g.Shape(0x929382,17,0,17,-6,22,-9,29,-6,31,0);
        break;
      case 2:
        // Seven roots fan out to x=(i-3)*18, thickest at the centre (10) and thinner by 1 per step
        // away.
        for(int i=0;i<7;i++){int x=(i-3)*18+Pick(seed,1159+i,-4,4);SceneryInk.Curve(g,0x695A50,0,-15,x*.43,-4,x,3,10-Math.Abs(i-3));SceneryInk.Curve(g,0x879370,0,-17,x*.43,-7,x,0,3);}
        g.Shape(0x635852,-16,1,-12,-12,-14,-31,-26,-46,-12,-49,-6,-39,8,-49,20,-52,26,-46,16,-27,14,-12,24,0);
        // Six foliage crowns scattered above the trunk, each seeded separately so their shapes
        // differ.
        for(int i=0;i<6;i++){int x=Pick(seed,1171+i,-24,24),y=Pick(seed,1181+i,-58,-42);SceneryInk.Crown(g,SceneryField.Seed(seed,1193+i),x,y,Pick(seed,1201+i,9,16),i%2==0?0x547C67:0x769365);}
        SceneryInk.Curve(g,0x907D66,-15,-4,-1,-15,-8,-38,3);SceneryInk.Curve(g,0x917961,10,-2,8,-15,15,-42,2);
        Line(g,0x454D47,-10,-25,-4,-23,2);Line(g,0x454D47,5,-24,11,-26,2);Line(g,0xA08469,-1,-26,1,-16,3);
        g.Box(0x4B4B42,-5,-13,11,2);break;
      default:
        g.Shape(0x677852,-47,1,-35,-7,-21,-12,-6,-9,18,-14,41,-8,48,0,27,4,-36,5);
        // Three seeded stakes, each topped by a coloured shape with light and dark edge lines.
        for(int seg=0;seg<3;seg++){int x=-30+seg*27+Pick(seed,1213+seg,-4,4),top=-20+Pick(seed,1229+seg,-5,4),lean=Pick(seed,1249+seg,-6,6);
          Line(g,0x766B57,x-lean,0,x+lean,top-7,2);int color=seg==1?0xC4A570:seg==0?0xB77B79:0x79998F;
          g.Shape(color,x-16,top+1,x-12,top-5,x+lean,top-13,x+11,top-9,x+18,top-2,x+4,top+2);
          Line(g,SceneryInk.Tone(color,35,0),x+lean,top-12,x-5,top+1,1);Line(g,SceneryInk.Tone(color,-26,0),x+lean,top-12,x+11,top-1,1);
          g.Box(0xBEC18D,x-1,top-8,4,1);}
        break;
      }
    }
    private static void Sakura(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        // Thirteen post pairs 11 px apart from x=-69, with heights rising from the centre and
        // seeded spans and lean; SakuraMotion replays salt 1259 to cast their shadows.
        for(int i=0;i<13;i++){int x=-69+i*11+Pick(seed,1259+i,-2,2),h=27+Math.Abs(i-6)+Pick(seed,1277+i,-4,8),halfSpan=Pick(seed,1289+i,7,11),lean=Pick(seed,1301+i,-2,3);
          int bark=SceneryInk.Tone(0xB65B56,Pick(seed,1319+i,-22,21),Pick(seed,1327+i,-9,9));
          Line(g,bark,x-halfSpan+2,0,x-halfSpan+lean,-h,3);Line(g,bark,x+halfSpan,0,x+halfSpan+lean,-h,3);
          g.Box(0x645559,x-halfSpan+1,-3,4,3);g.Box(0x645559,x+halfSpan,-3,4,3);
          g.Box(bark,x-halfSpan-3,-h+5,2*halfSpan+8,2);
          g.Shape(0x5B4C5B,x-halfSpan-6,-h-4,x-halfSpan,-h-2,x+halfSpan,-h-2,x+halfSpan+6,-h-5,x+halfSpan+4,-h,x-halfSpan-4,-h);
          g.Box(bark,x-halfSpan-3,-h,2*halfSpan+8,2);}
        break;
      case 1:
        Porch(g,-30,-32,60,32,0x77605B);Roof(g,-38,-34,76,14,0x6B7D77);
        Line(g,0xA0A49A,-36,-34,1,-47,2);Line(g,0x465C5A,-35,-33,34,-33,2);
        g.Shape(0x8A9690,-24,-13,18,-13,23,-9,19,1,-19,1,-25,-6);
        g.Shape(0x649691,-21,-12,18,-12,21,-9,11,-7,-13,-8,-22,-9);
        g.Box(0xB2B8A5,-18,-5,36,2);Line(g,0xBBA786,4,-17,19,-11,2);g.Box(0xD7C6A3,2,-18,6,3);
        break;
      case 2:
        Porch(g,-38,-35,75,35,0x745956);Roof(g,-42,-37,84,9,0x8F5757);Line(g,0xC78572,-42,-37,41,-37,2);
        for(int y=-31;y<=-15;y+=8)g.Box(0x876C5C,-36,y,73,2);
        g.Box(0xB7A58A,-40,-3,8,4);g.Box(0xB7A58A,33,-3,8,4);
        break;
      default:
        // The same 52-tall, 15-cluster tree LandmarkFootRows measures for this slot.
        WeepingCherry(g,seed,52,15);
        // Seven roots from the trunk to seeded ground points, each ending in a pink dot.
        for(int i=0;i<7;i++){int x=Pick(seed,1349+i,-35,37);SceneryInk.Curve(g,0x7A6572,-2,-11,x/2,-2,x,2,3);g.Box(0xDCA6B8,x,3,4,1);}
        break;
      }
    }
    private static void Clouds(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        MarbleRuin(g,seed);g.Shape(0x8293A4,-42,2,-44,-7,20,-43,31,-39,32,-34,-27,6);
        g.Shape(0xC6CCC9,-44,-7,20,-43,31,-39,-34,0);Line(g,0xE6DDD3,-43,-7,20,-42,2);
        // Five step blocks climbing 13 px right and 7 rows up each; CloudMotion places its glows 2
        // px right of each.
        for(int i=0;i<5;i++){int x=-34+i*13,y=-3-i*7;Line(g,0x7A9CA3,x,y,x+6,y+4,2);g.Box(0x799983,x+1,y+2,4,2);}
        break;
      case 1:
        g.Shape(0xA3ABB4,-25,0,-19,-6,17,-8,26,-3,22,2,-12,4);
        g.Shape(0xD5D5CA,-24,-1,-17,-7,18,-8,25,-4,11,0);
        g.Box(0x819DA3,-11,-4,22,2);
        break;
      case 2:
        for(int side=-1;side<=1;side+=2){int x=side*33;g.Shape(0xB0B7BE,x-4,0,x-3,-37,x+3,-40,x+5,0);
          g.Box(0xCDD0C8,x-3,-36,2,36);g.Box(0x899AA6,x-8,-3,16,4);}
        g.Shape(0xC4C6BC,-38,-40,10,-52,38,-53,31,-47,-29,-35);Line(g,0xE0DACA,-35,-40,36,-52,2);
        g.Shape(0xA1A9AF,-34,-6,32,-9,27,-4,-29,-2);
        break;
      default:
        g.Shape(0x8E9BAD,-62,2,-55,-5,-41,-18,-16,-25,23,-24,48,-16,61,-4,64,1,24,11,-30,11);
        g.Shape(0xC0C5C4,-61,-1,-39,-20,-15,-26,23,-25,48,-17,61,-4,40,2,-40,3);
        // Thirteen columns along a shallow sine arch; every fifth starting at index 2 (2, 7, 12)
        // is left out, and so is the lintel segment starting there.
        for(int i=0;i<13;i++){int x=-54+i*9,y=-19-(int)(Math.Sin(i*Math.PI/12)*9);
          if(i%5!=2)g.Box(0x9BA6AE,x,y,3,13);
          if(i<12&&i%5!=2)Line(g,0xD7D8CC,x,y,x+9,-19-(int)(Math.Sin((i+1)*Math.PI/12)*9),2);}
        for(int i=0;i<8;i++){int x=Pick(seed,1357+i,-40,41),y=Pick(seed,1361+i,-12,-3);Line(g,0xA6AFB1,x,y,x+3,y+2,1);}
        break;
      }
    }
    private static void Flowers(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        FlowerDrift(g,seed,0,0,29,false);g.Shape(0x927765,-21,0,-11,-47,12,-47,22,0);
        g.Shape(0xBE9B77,-17,-2,-10,-45,8,-44,12,-4);
        for(int y=-43;y<=-3;y+=4)Line(g,0xA18269,-17-y/5,y,20+y/5,y-1,1);
        Roof(g,-17,-47,34,11,0x675A57);Line(g,0xA58B77,-16,-47,-1,-56,2);
        Frame(g,-6,-29,12,10,0x66594F,0x9DA79A);Frame(g,-5,-13,12,13,0x6E6155,0x775C50);
        g.Box(0xC1A376,4,-6,1,1);break;
      case 1:
        FlowerDrift(g,seed,0,0,38,false);Porch(g,-25,-12,53,12,0xBAAD9D);
        g.Shape(0xD3C9BA,-33,-13,12,-15,33,-23,32,-13,26,-9,8,-7,-33,-8);
        g.Shape(0xE6DED0,-30,-15,12,-30,29,-35,34,-32,28,-28,4,-13);
        Line(g,0xA89A91,-21,-14,24,-30,2);Line(g,0x82746D,19,-27,19,-14,1);g.Box(0x978B83,-31,-12,26,3);
        g.Box(0xF0E7D7,-30,-12,23,2);for(int x=-28;x<-7;x+=3)g.Box(0x69615C,x,-12,1,1);SceneryInk.Curve(g,0x78925F,27,-18,33,-14,21,-3,2);
        for(int i=0;i<6;i++)g.Box(0xE9A7B6,Pick(seed,1373+i,-30,23),-14-Pick(seed,1381+i,0,4),2,1);break;
      case 2:
        FlowerDrift(g,seed,0,0,33,false);Line(g,0x7A6558,-2,0,-3,-33,4);Line(g,0x917B62,-25,-29,22,-24,4);
        g.Shape(0x9185A3,-12,-31,8,-29,11,-17,6,-12,-9,-15,-16,-20);
        g.Shape(0xB7A0AD,-11,-31,-4,-26,4,-27,8,-29,5,-22,-5,-23);
        Line(g,0xCBAB73,-24,-30,-26,-24,2);Line(g,0xC8A370,21,-24,25,-20,2);
        Disk(g,-2,-35,5,0xBC9D7B);g.Shape(0xA88761,-14,-38,-8,-40,-5,-44,3,-43,7,-38,13,-36,4,-34,-9,-35);
        Line(g,0xD7BC82,-9,-37,9,-36,2);g.Box(0x655853,-2,-35,2,1);break;
      default:
        for(int side=-1;side<=1;side+=2){
          for(int x=25;x<58;x+=Pick(seed,1387+x,7,13))g.Box(0x87836B,side*x-2,-13,3,13);
          Line(g,0xA38E71,side*25,-7,side*59,-9,2);SceneryInk.Curve(g,0x6F705B,side*26,0,side*27,-36,0,-39,4);
          SceneryInk.Curve(g,0x789969,side*27,0,side*28,-41,0,-38,4);}
        // Blossoms follow the parabola y=-39+x²/43 so they hang lower toward both sides.
        for(int i=0;i<17;i++){int x=Pick(seed,1399+i,-28,29),y=-39+x*x/43+Pick(seed,1409+i,-3,3);
          Disk(g,x,y,Pick(seed,1423+i,2,4),i%3==0?0xB77794:0xD9A5AC);g.Box(0xE9BEC1,x-1,y-1,2,1);}
        break;
      }
    }
    private static int OrganX(int seed,int i){return -57+i*14+Pick(seed,1427+i,-4,4);}
    private static int OrganTop(int seed,int i){return -Pick(seed,1439+i,27,43);}
    private static void Cave(Grove.Pixels g,int slot,int seed){
      switch(slot){
      case 0:
        CrystalBed(g,seed,33,false);
        Prism(g,0,5,65,19,-7,0x72C9CB,false);Prism(g,20,5,36,9,8,0x8D85BE,false);Prism(g,-19,3,27,8,-5,0x558DA7,false);
        Line(g,0xABDDDD,-15,-47,0,-15,2);Line(g,0x60A6B3,4,-49,10,-6,2);break;
      case 1:
        for(int i=-13;i<=13;i++){double a=i*Math.PI/26;int x=(int)Math.Round(Math.Sin(a)*51),y=10-(int)(Math.Cos(a)*23);
          g.Shape(i%2==0?0x70858B:0x83969B,x-4,y,x-5,y+6,x-2,y+9,x+4,y+7,x+6,y+1);
          g.Box(0x516670,x-3,y+4,5,1);}
        Line(g,0xA1ADAC,-47,0,-20,-14,4);Line(g,0xA1ADAC,-20,-14,19,-14,4);Line(g,0xA1ADAC,19,-14,47,0,4);
        g.Box(0x496775,-53,2,12,6);g.Box(0x496775,43,1,12,6);
        Prism(g,-43,0,10,4,-3,0x7AB9C5,false);Prism(g,42,1,13,4,3,0x9F89C9,false);break;
      case 2:
        Line(g,0x666370,-60,-22,17,-20,4);Line(g,0x989292,-59,-22,17,-20,1);Line(g,0x7B6E69,19,-20,25,-12,2);
        for(int x=-58;x<18;x+=8){g.Box(0x807871,x,-19,6,2);if(x<-25)Line(g,0x4A586A,x,-17,x-12,4,3);}
        g.Shape(0x555867,-17,-40,17,-38,12,-24,-13,-24);Line(g,0xA59B93,-18,-40,17,-38,2);
        g.Box(0x83828B,-12,-34,23,2);Disk(g,-9,-23,3,0x393D4A);Disk(g,8,-23,3,0x393D4A);
        Prism(g,-9,-39,11,5,-2,0x78C6CD,false);Prism(g,1,-37,16,6,1,0x85D2D2,false);Prism(g,10,-38,9,5,3,0x9A87BC,false);
        break;
      default:
        // Nine organ pipes every 14 px from -57, each hanging from row -66 to a seeded top, with a
        // reed below; CaveMotion and CaveSurface replay these positions for drips and ripples.
        for(int organ=0;organ<9;organ++){int x=OrganX(seed,organ),h=OrganTop(seed,organ),reed=Pick(seed,1451+organ,6,17);
          g.Shape(0x536879,x-8,-66,x+9,-65,x+5,h-14,x,h,x-4,h-15);
          Line(g,0x889AA7,x-5,-61,x-2,h-5,2);
          g.Shape(0x637E8B,x-7,3,x-3,-reed/2,x-1,-reed,x+3,-reed+1,x+5,3);
          g.Box(0x8EA7A9,x-2,-reed,4,2);}
        break;
      }
    }
    /// <summary>
    /// Dispatches to the regional motion drawer and returns true for eight biomes, false for the
    /// rest so LandmarkMotion runs its own slot effects.
    /// </summary>
    private static bool RegionalMotion(Grove.Pixels g,Biome biome,int slot,int seed,double time,Daylight sky,double player){
      switch(biome){
        case Biome.Coast:CoastMotion(g,slot,seed,time,sky);break;
        case Biome.Snow:SnowMotion(g,slot,seed,time,sky);break;
        case Biome.Railway:RailwayMotion(g,slot,time,sky);break;
        case Biome.Bamboo:BambooMotion(g,slot,seed,time,sky,player);break;
        case Biome.Sakura:SakuraMotion(g,slot,seed,time,sky,player);break;
        case Biome.Clouds:CloudMotion(g,slot,seed,time,sky);break;
        case Biome.Flowers:FlowerMotion(g,slot,seed,time,sky,player);break;
        case Biome.Cave:CaveMotion(g,slot,seed,time);break;
        default:return false;
      }
      return true;
    }
    private static void CoastMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky){
      if(slot==1){
        // light rises as Ambient falls below 0.69 and is clamped; the beam sweeps x across ±123
        // over time.
        double light=SceneryField.Clamp((.69-sky.Ambient)*1.9);
        int x=(int)Math.Round(Math.Sin(time*.6)*123);
        g.Shape(Translucent(0xF6E4AE,.28*light),0,-48,x,-52,x,-27,2,-46);
        g.Shape(Translucent(0xF4DAA0,.17*light),1,-48,x,-48,x,-36,1,-46);
        // The lamp box and glow are drawn only once light exceeds 0.06.
        if(light>.06){g.Box(Translucent(0xFFE6A7,light),-6,-50,13,6);Glow(g,0,-47,0xF6D899,13);}
      }
      if(slot!=3)return;
      for(int i=0;i<8;i++){
        int anchor=FloatX(seed,i);int droop=Pick(seed,1471+i,12,23);
        // Each strand hangs from its float's anchor 12 to 23 rows down and swings by up to
        // 2+droop*0.13 px, with its own phase per seed and index.
        int x=anchor+(int)Math.Round(Math.Sin(time*1.3+seed%13*.19+i*.38)*(2+droop*.13));
        Line(g,0xCAB798,anchor,-35,x,-35+droop,1);
        // Every third strand ends in a light shape, the rest in a round weight.
        if(i%3==0){
          g.Shape(0xDCCBAD,x-4,droop-35,x+3,droop-37,x+4,droop-32,x-2,droop-29);
          g.Box(0xF0DDB9,x+1,droop-35,2,1);
        } else {
          Disk(g,x,droop-34,Pick(seed,1481+i,3,4),0x577F90);
          Disk(g,x-1,droop-35,2,0x81BCC0);g.Box(0xE2E4C6,x-2,droop-36,2,1);
        }
      }
    }
    private static void SnowMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky){
      // Window light at night; the later smoke loop runs regardless of Ambient.
      if(sky.Ambient<.57){
        if(slot==0){g.Box(0xE6B17A,-7,-39,14,2);Glow(g,0,-34,0xFFD094,15);g.Shape(Translucent(0xE9AF80,.29),-7,-1,6,-1,18,5,-12,5);}
        if(slot==3){g.Box(0xE8BB8B,-17,-15,8,7);g.Box(0xE8BB8B,10,-16,7,7);g.Box(0x826D61,-14,-15,1,7);g.Box(0x826D61,13,-16,1,7);Glow(g,-13,-11,0xFFCD90,13);Glow(g,14,-12,0xFFCD90,12);}
      }
      if(slot!=2&&slot!=3)return;
      // Slot 2 releases 13 puffs from seeded spots near the ground and slot 3 eight puffs from the
      // chimney at x=19.
      int count=slot==2?13:8;
      for(int i=0;i<count;i++){
        // Each puff's age t runs 0 to 1 at rate 0.42 per time unit with a seeded phase; it rises
        // and widens with t.
        double t=(time*.42+SceneryField.Unit(seed,1487+i))%1;
        int x=(slot==2?Pick(seed,1493+i,-29,25):19)+(int)(Math.Sin(time*.63+i)*t*7);
        int y=(slot==2?-7:-48)-(int)(t*(slot==2?24:18));int size=3+(int)(t*(slot==2?14:9));
        // Opacity is CycleOpacity(t) times 1-t, so puffs fade as they age.
        double fade=BiomeAtmosphere.CycleOpacity(t)*(1-t);
        g.Box(Translucent(0xE2EEED,.31*fade),x-size/2,y,size,2);
        g.Box(Translucent(0xD6E9ED,.19*fade),x-size/2+2,y-1,size-1,1);
      }
    }
    private static void RailwayMotion(Grove.Pixels g,int slot,double time,Daylight sky){
      switch(slot){
        case 0:
          // light falls from 1 at Ambient 0 to 0.23 at Ambient 1; the glow appears only above
          // 0.31, i.e. for Ambient below about 0.9.
          double light=1-sky.Ambient*.77;g.Box(Translucent(0xF0ECD1,.5*light),-8,-33,13,1);
          g.Shape(Translucent(0xD6E2BB,.28*light),-10,-1,8,-1,15,5,-14,5);
          if(light>.31)Glow(g,-2,-22,0xC7E0BA,13);
          break;
        case 1:
          if(sky.Ambient<.61)Glow(g,28,-23,0xF2CC91,13);break;
        case 2:
          // The bridge light blinks on for 0.66 of every 3.4 time units, only while Ambient is
          // under 0.68.
          if(sky.Ambient<.68&&time%3.4<.66){
            g.Box(0xEE806A,28,-29,4,2);Glow(g,30,-28,0xEB785F,10);}
          break;
      }
    }
    /// <summary>
    /// Lights one of the two signal lamps by elapsed: below 0.26 the left lamp, from 0.5 to 0.76
    /// the right lamp, and none between 0.26 and 0.5 or from 0.76 on.
    /// </summary>
    internal static void RailwaySignal(Grove.Pixels g,double elapsed){
      if(elapsed>=.76||(elapsed>=.26&&elapsed<.5))return;
      int x=elapsed<.26?-22:-10;
      Disk(g,x,-35,2,0xF68B6A);Glow(g,x,-35,0xF76553,10);
    }
    private static void BambooMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky,double player){
      if(slot==0)for(int i=0;i<5;i++){
        int x=StoneLanternX(seed,i),y=StoneLanternY(seed,i)+4;
        double near=Math.Abs(player-x);
        // A lantern glows from darkness (Ambient under 0.35) or from the player being within 22
        // px, whichever is stronger; glow of 0.05 or less is skipped.
        double glow=Math.Max((.35-sky.Ambient)*1.8,(1-near/22)*.88);
        if(glow<=.05)continue;
        g.Box(Translucent(0xEBCA85,glow),x-3,y-3,7,5);g.Box(Translucent(0xFFE2A2,glow),x-1,y-2,2,3);
        Glow(g,x,y,0xE2C17C,(int)(5+7*glow));
      }
      if(slot!=1)return;
      // Each cycle lasts 4.8 time units with a seeded offset; for arc 3.2 to 4.8 the fraction runs
      // 0 to 1, so t rises to 1 at arc 4.0 and returns to 0 at 4.8.
      double arc=(time+seed%11*.16)%4.8;double t=Math.Sin(SceneryField.Clamp((arc-3.2)/1.6)*Math.PI);
      // The arm end moves from (20,-23) at rest to (12,-6) at t=1.
      int hx=20-(int)(8*t),hy=-23+(int)(17*t);
      Line(g,0x658059,-14,-26,hx,hy,5);Line(g,0xACC792,-14,-28,hx,hy-2,2);
      Disk(g,0,-25,2,0x8C745B);g.Box(0x546754,hx-1,hy-1,3,3);
      // trickleY cycles over 17 rows from -26.
      int trickleY=-26+(int)(time*19%17);g.Box(0x94C8BF,-11,trickleY,1,2);
      if(t>.12){
        // The water stream runs down from the arm end in 12-row loops, capped at row 0.
        int water=Math.Min(0,hy+(int)(time*28%12));
        g.Box(0xB8DCD0,hx,water,1,3);g.Box(0x91C1B9,hx-4,-2,8,1);
      }
    }
    private static void SakuraMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky,double player){
      if(slot==0){
        for(int i=0;i<13;i++){
          // Shadows start at each post and shift by (Phase-0.5)*18, from -9 at Phase 0 to +9 at
          // Phase 1, with alpha following Ambient.
          int x=-69+i*11+Pick(seed,1259+i,-2,2);int shifted=x+(int)((sky.Phase-.5)*18);
          g.Shape(Translucent(0x554A59,sky.Ambient*.13),x,0,x+2,0,shifted+5,5,shifted,5);
        }
        return;
      }
      if(slot==1){
        for(int i=0;i<6;i++){
          int x=-17+Pick(seed,1511+i,0,32)+(int)(Math.Sin(time*1.1+i)*2);
          g.Box(i%2==0?0xE5B2C5:0xC393B2,x,-10+i%3,2,1);
        }
        return;
      }
      if(slot==2){
        for(int i=0;i<19;i++){
          // Nineteen hanging items in a 9-column grid; rows come from i/9, so the third row holds
          // only i=18.
          int x=-32+i%9*8+Pick(seed,1523+i,-2,2),y=-31+i/9*8;int length=Pick(seed,1543+i,4,7);
          int drift=x+(int)(Math.Sin(time*1.6+i*.73)*2);
          Line(g,0xC8B498,x,y,drift,y+length-3,1);
          g.Box(i%4==0?0xAD856B:0xC7A181,drift-2,y+length-3,5,length-1);
          g.Box(0xE0BB94,drift-2,y+length-3,1,length-2);
          g.Box(0x8E6C62,drift,y+length-2,1,1);
        }
        return;
      }
      // nearness is 1 minus the Fade over 39 to 83 px of player distance. While it is above 0, 18
      // extra petals (indexes 14 to 31) join, faded by it; the first 14 always show.
      double nearness=1-BiomeAtmosphere.Fade(39,83,Math.Abs(player));
      for(int i=0;i<(nearness>0?32:14);i++){
        // Each petal has its own fall speed of 0.25 to 0.53 and seeded phase; t wraps at 1.
        double t=(time*(.25+SceneryField.Unit(seed,1559+i)*.28)+SceneryField.Unit(seed,1571+i))%1;
        int start=Pick(seed,1583+i,-40,38)+(int)(t*19+Math.Sin(time*1.4+i)*5);
        // Petals fall 49 rows from -48 while drifting 19 px right and wobbling ±5.
        int y=-48+(int)(t*49);
        double fade=BiomeAtmosphere.CycleOpacity(t)*(i<14?1:nearness);
        g.Box(Translucent(i%3==0?0xF5C8D8:0xE5AEC6,fade),start,y,i%5==0?3:2,1);
        if(i%4==0)g.Box(Translucent(0xC383AA,fade),start+1,y+1,1,1);
      }
    }
    private static void CloudMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky){
      if(slot==0){
        // Opacity grows as Ambient falls and pulses ±0.17 with time.
        double opacity=.35+.55*(1-sky.Ambient)+.17*Math.Sin(time*1.4);
        for(int i=0;i<5;i++){
          int x=-32+i*13,y=-3-i*7;
          g.Shape(Translucent(0x8CDFD5,opacity),x-3,y,x+1,y-3,x+5,y,x+1,y+2);
          g.Box(0x98C0BB,x,y-1,2,1);
        }
        return;
      }
      if(slot==1){
        // The floating piece bobs ±5 rows while its half-width breathes between 8 and 19; shift
        // moves the lit face across it.
        int y=-33+(int)(Math.Sin(time*.9)*5);int span=8+(int)(Math.Abs(Math.Sin(time*.62))*11);
        int shift=(int)(Math.Cos(time*.62)*(span-2));
        g.Shape(0x344A60,-span,y,1,y-22,span,y-5,1,y+19);
        g.Shape(0x627F91,-span,y,1,y-22,shift,y-3,1,y+19);
        Line(g,0x93C2C5,1,y-20,shift,y-3,1);
        g.Shape(Translucent(0x9CE5DF,.65),-2,y-4,3,y-8,7,y-4,2,y);
        for(int i=0;i<7;i++){
          // Seven bits orbit at radii 24, 29 and 34 px, spaced 2.39 radians apart.
          double angle=time*.76+i*2.39;int x=(int)(Math.Cos(angle)*(24+i%3*5));
          int yy=y+(int)(Math.Sin(angle)*13)+i%3*4;
          g.Shape(i%2==0?0x778F9E:0xB3BDC2,x-3,yy,x,yy-3,x+4,yy-1,x+1,yy+2);
        }
        return;
      }
      if(slot==2){
        for(int i=0;i<9;i++){
          int x=-26+i*6,y=-39-i,bend=(int)(Math.Sin(time*4.2+i*.79)*2);
          int color=i%4==0?0xCBDAD0:0x91B0B1;
          SceneryInk.Curve(g,color,x,y,x+bend,-22,x+1,-7,1);
          // A strand tip sparkles only while its sine exceeds 0.8.
          if(Math.Sin(time*2.2+i)>.8)g.Box(0xC9E0D7,x+bend,-22,2,1);
        }
        return;
      }
      // A single vine hangs at a seeded x from -48 to -23, its tip swaying with time.
      int stemX=Pick(seed,1597,-48,-23);int tipDrop=-4+(int)(Math.Sin(time*1.3)*2);
      SceneryInk.Curve(g,0x839D85,stemX,-5,stemX-2,4,stemX+3+Math.Sin(time*1.23)*4,10+tipDrop,2);
    }
    private static void FlowerMotion(Grove.Pixels g,int slot,int seed,double time,Daylight sky,double player){
      if(slot==0){
        double wheel=time*.47;
        for(int i=0;i<4;i++){
          double a=wheel+i*Math.PI/2;
          // Four 28 px blades sit a quarter turn apart around the hub at (0,-37).
          double cos=Math.Cos(a),sin=Math.Sin(a);int x=(int)(cos*28),y=(int)(sin*28);
          Line(g,0x725E54,0,-37,x,-37+y,2);
          // Each sail is a four-point shape along the blade, offset sideways by the perpendicular
          // (-sin, cos) direction.
          g.Shape(0xC9BD9E,(int)(cos*7),-37+(int)(sin*7),x,-37+y,x-(int)(sin*6),-37+y+(int)(cos*6),(int)(cos*8-sin*4),-37+(int)(sin*8+cos*4));
          // Cross slats every 4 px from 12 to 24 along the blade, each 5 px long at right angles
          // to it.
          for(int t=12;t<28;t+=4)Line(g,0x958471,(int)(cos*t),-37+(int)(sin*t),(int)(cos*t-sin*5),-37+(int)(sin*t+cos*5),1);
        }
        Disk(g,0,-37,3,0x715C52);g.Box(0xC5A786,-1,-39,2,2);
        // The door light and glow appear only while Ambient is under 0.65.
        if(sky.Ambient<.65){g.Box(0xE1AD7C,-4,-27,8,6);g.Box(0x937360,-1,-27,1,6);Glow(g,0,-25,0xFFC379,15);}
        return;
      }
      if(slot==2){
        // The sprite faces -1 while the player is between -36 and 15, else 1; the eye box moves
        // with facing.
        int facing=Math.Abs(player)<36&&player<15?-1:1;
        int bob=-26+(int)(Math.Sin(time*.8)*1.2);
        g.Sprite(15,bob,facing,0x44505B,-6,0,-2,-4,3,-5,6,-3,9,-2,5,0,-3,2);
        g.Box(0x849097,15+facing*4,bob-4,1,1);g.Box(0x5A5751,15,bob+1,1,2);
        return;
      }
      if(slot==3){
        // The seedling tip swings ±3 px around x=24 with a seeded phase.
        int seedling=24+(int)(Math.Sin(time*1.7+seed%17)*3);
        SceneryInk.Curve(g,0x82A073,26,-23,28,-14,seedling,-5,2);Disk(g,seedling,-6,2,0xE3A8B5);
      }
    }
    private static void CaveMotion(Grove.Pixels g,int slot,int seed,double time){
      if(slot==0){
        // The central glow's radius pulses between 21 and 27.
        Glow(g,-2,-29,0x77D9D7,24+(int)(Math.Sin(time*1.7)*3));
        for(int i=0;i<15;i++){
          // Each mote's progress comes from BiomeAtmosphere.Cycle of a value that advances 5/54
          // per time unit plus a seeded offset of 0 to 53/54.
          double progress=BiomeAtmosphere.Cycle((time*5+Pick(seed,1609+i,0,53))/54);
          // Motes rise through 54 rows as progress grows and drift sideways with a sine of their
          // height.
          int start=-54+(int)(progress*54),lateral=-8+(int)(Math.Sin(start*.09+time+i)*6);
          g.Box(Translucent(0xC6FBEB,(.35+Math.Sin(time+i)*.21)*BiomeAtmosphere.CycleOpacity(progress)),
                lateral,start,i%3==0?3:1,1);
        }
        return;
      }
      if(slot==2){Glow(g,0,-44,0x9AADDC,13+(int)(Math.Sin(time*1.1)*2));return;}
      if(slot==3){
        for(int i=0;i<9;i++){
          // Each drip falls from its pipe's top to its reed's tip; the reed height replays salt
          // 1451 from the Cave landmark.
          int x=OrganX(seed,i),top=OrganTop(seed,i),bottom=-Pick(seed,1451+i,6,17);
          double progress=(time*(.66+i*.021)+SceneryField.Unit(seed,1613+i))%1;
          if(progress<.72){
            // For progress below 0.72 the drip falls with quadratic easing, so it speeds up toward
            // the reed.
            int y=top+(int)((bottom-top)*Math.Pow(progress/.72,2));
            g.Box(0x97D3D7,x,y,1,2);
          } else if(progress<.92){
            // From 0.72 to 0.92 two splash specks spread apart, stage running 0 to 4 px; after
            // 0.92 nothing is drawn until the next cycle.
            int stage=(int)((progress-.72)*23);
            g.Box(0x87B9C6,x-stage,bottom-2,1,1);
            g.Box(0xA28DBC,x+stage,bottom-3,1,1);
          }
        }
      }
    }
    /// <summary>
    /// Draws cave effects meant for the water surface: sweeping glints for slot 1 and drip ripples
    /// for slot 3.
    /// </summary>
    internal static void CaveSurface(Grove.Pixels g,int slot,int seed,double time){
      if(slot==1){
        for(int i=0;i<7;i++){
          // Each glint sweeps from x=-48 to 48 as sweep goes 0 to 1, brightest halfway where
          // sin(sweep·π) peaks.
          double sweep=(time*.17+SceneryField.Unit(seed,1621+i))%1;
          int x=-48+(int)(sweep*96),y=12+Pick(seed,1637+i,-3,8)+(int)(Math.Sin(time*3+i)*2);
          double opacity=Math.Sin(sweep*Math.PI)*.73;
          g.Box(Translucent(0x9FDDD7,opacity),x,y,4,1);
          g.Box(Translucent(0x92B4C9,opacity),x-1,y-1,1,2);
        }
        return;
      }
      // fall uses the same speed and phase as CaveMotion's drips plus 0.28, so it restarts at 0
      // just as a drip reaches its reed (progress 0.72); the ripple then widens from 2 to 14 px as
      // it fades.
      if(slot==3){for(int i=0;i<9;i++){double fall=(time*(.66+i*.021)+SceneryField.Unit(seed,1613+i)+.28)%1;
          int radius=2+(int)(fall*13);g.Box(Translucent(i%2==0?0x91D3D4:0xB4A4D9,.7*(1-fall)),OrganX(seed,i)-radius/2,9+i%3,radius,1);}}
    }
  }
}
