/*
 * Runs a one-second scene move whose age grows through Advance and switches at Cut from the
 * departure half to the arrival half. Before Cut the frozen origin pose shows while the camera
 * pulls back, then surges, and the glow brightens. After Cut the destination pose shows, the
 * camera settles onto the arrival position and the glow fades. A captured departure frame slides
 * and fades out during the first 0.18 after Cut.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalriNia
{
  internal sealed class PortOrigin
  {
    public readonly bool AnimalVisible;
    /// <summary>
    /// This is a separate Pet, so the origin pose stays fixed after the live pet moves, and Advance
    /// moves only this copy's Clock.
    /// </summary>
    public readonly Pet Pose=new Pet();
    public PortOrigin(Pet pet,bool animalVisible)
    {
      Pose.SetOnlinePose(pet.X,pet.Height,pet.Facing,pet.Animal,pet.Motion,
        pet.MotionTime);
      Pose.Clock=pet.Clock;
      AnimalVisible=animalVisible;
    }
  }

  internal struct PortGlow
  {
    public readonly double Light;
    public readonly double Opacity;
    public PortGlow(double light,double opacity)
    {
      Light=light;
      Opacity=opacity;
    }

    public void Draw(Grove.Pixels g,int x,int ground,int lift)
    {
      if(Light<=0) return;
      int ring=ground-lift;
      int top=ring-46;
      // Reach is 8 at full light and 14 near zero light, so the column widens as it dims.
      int reach=8+(int)Math.Round(6.0*(1-Light));

      // Row 0 is the top, with a half-width of 3 and zero alpha. Rows widen toward 3+reach and
      // brighten by a smoothstep, and an inner strip half as wide is drawn brighter.
      for(int row=0;row<46;row++)
      {
        double height=row/46.0;
        int half=3+(int)Math.Round(reach*height);
        double strength=Light*Smooth(height);
        g.Box(Color.FromArgb((int)(92*strength),255,208,123),x-half,
          top+row,half*2+1,1);
        g.Box(Color.FromArgb((int)(125*strength),255,243,184),x-half/2,
          top+row,half+1,1);
      }

      int outerReach=reach+8;
      int poolAlpha=(int)(155*Light);
      g.Box(Color.FromArgb(poolAlpha*2/3,246,188,105),x-outerReach,
        ground-1,outerReach*2+1,2);
      g.Box(Color.FromArgb(poolAlpha,255,237,166),x-reach,ground-2,
        reach*2+1,2);
      for(int i=0;i<7;i++)
      {
        int side=i%2==0?-1:1;
        // Each of the seven specks gets a height fixed by its index, plus up to 9 more pixels as
        // Opacity falls toward 0.
        int rise=6+(i*11)%32+(int)Math.Round((1-Opacity)*9);
        int drift=side*(4+(i*5)%(reach+4));
        g.Box(Color.FromArgb(poolAlpha,255,246,201),x+drift,ring-rise,
          1+(i%3==0?1:0),1);
      }
    }

    private static double Smooth(double x)
    {
      return x*x*(3-2*x);
    }
  }

  // Shared scene state during a player-initiated move.
  internal sealed class PortTransition:IDisposable
  {
    internal const double Duration=1.0;
    internal const double Cut=0.44;
    private readonly PortOrigin origin;
    private readonly double originCamera;
    private readonly int direction;
    private Bitmap departure;
    private double age;

    public PortTransition(PortOrigin origin,double camera,Pet destination)
    {
      this.origin=origin;
      originCamera=camera;
      double route=Route.Offset(origin.Pose.X,destination.X);
      // With a zero offset the destination's facing sets the direction; otherwise the offset's
      // sign does.
      direction=route==0?destination.Facing:Math.Sign(route);
    }

    public bool OnArrival{get{return age>=Cut;}}

    public void CaptureDeparture(Bitmap frame)
    {
      if(departure!=null) departure.Dispose();
      // The frame is cloned, so the caller keeps its own bitmap, and any earlier capture is
      // disposed first.
      departure=(Bitmap)frame.Clone();
    }

    internal bool Departure(out Bitmap image,out double horizontalOffset,
      out double opacity)
    {
      image=departure;
      // Before Cut the clamped ease holds slide at 0, so a captured frame reports full opacity. By
      // Cut+0.18 opacity reaches 0 and this returns false. The offset is a fraction of viewport
      // width, at most 68/280, which is 68 pixels on a 280-pixel viewport.
      double slide=Ease((age-Cut)/0.18);
      horizontalOffset=-direction*68*slide/280.0;
      opacity=1-slide;
      return image!=null&&opacity>0;
    }

    public void DrawDeparture(Graphics g,Rectangle viewport)
    {
      Bitmap image;
      double slide,opacity;
      if(!Departure(out image,out slide,out opacity)) return;
      Rectangle destination=viewport;
      destination.Offset((int)Math.Round(slide*viewport.Width),0);
      GraphicsState state=g.Save();
      try
      {
        g.SetClip(viewport,CombineMode.Intersect);
        g.InterpolationMode=InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode=PixelOffsetMode.Half;
        using(ImageAttributes attributes=new ImageAttributes())
        {
          attributes.SetColorMatrix(new ColorMatrix{Matrix33=(float)opacity});
          g.DrawImage(image,destination,0,0,image.Width,image.Height,
            GraphicsUnit.Pixel,attributes);
        }
      }
      finally
      {
        g.Restore(state);
      }
    }

    public bool Advance(double elapsed)
    {
      age=Math.Min(Duration,age+elapsed);
      // The pose clock moves at most 0.05 per call while age stops at Duration.
      origin.Pose.Clock+=Math.Min(.050,elapsed);
      return age<Duration;
    }

    public Pet VisiblePose(Pet destination)
    {
      return OnArrival?destination:origin.Pose;
    }

    public PortGlow Glow
    {
      get
      {
        if(OnArrival)
        {
          // Here opacity rises between birth 0.06 and 0.84. Before Cut, a visible animal's opacity
          // stays 1 until 40% of the dissolve, then drops to 0.
          double birth=(age-Cut)/(Duration-Cut);
          return new PortGlow(1-Ease(birth),Ease((birth-.06)/.78));
        }
        double dissolve=age/Cut;
        return new PortGlow(Ease(dissolve),origin.AnimalVisible?
          1-Ease((dissolve-.40)/.60):0);
      }
    }

    public double Camera(double arrivalCamera)
    {
      if(!OnArrival)
      {
        double t=age/Cut;
        // At t=0.3 travel is 0.49-5.66, about -5.2, a pull against the direction, before it
        // reaches 18 at t=1.
        double travel=18*t*t*t-7*Math.Sin(t*Math.PI);
        return Route.Wrap(originCamera+direction*travel);
      }

      // Ease into the arrival camera instead of snapping home; the motion
      // comes to rest at the end of the transition.
      double u=(age-Cut)/(Duration-Cut)-1;
      // u runs from -1 to 0, so phase starts at -1, 52 behind the arrival camera. It overshoots to
      // about 0.09 at u=-0.5 and ends at 0 with zero slope.
      double phase=u*u*(2.7*u+1.7);
      return Route.Wrap(arrivalCamera+direction*52*phase);
    }

    public int CutGlowAlpha
    {
      // Peaks at 66 at Cut and reaches 0 at 0.13 on either side.
      get{return (int)Math.Round(66*Ease(1-Math.Abs(age-Cut)/.13));}
    }

    public void Dispose()
    {
      if(departure==null) return;
      departure.Dispose();
      departure=null;
    }

    private static double Ease(double x)
    {
      x=Math.Max(0,Math.Min(1,x));
      return x*x*(3-2*x);
    }
  }
}
