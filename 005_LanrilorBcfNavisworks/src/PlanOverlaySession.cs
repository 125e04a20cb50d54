/*
 * Overlays a plan image on the active Navisworks viewport, after switching the camera to a
 * top-down orthographic view above the point (mx, my, mz) given in meters. A tool window sets
 * scale, angle and opacity, and the image is moved by dragging or with the arrow keys. A 150 ms
 * timer keeps the overlay on the viewport and turns saving off once the camera or the viewport
 * size differs from what was captured at setup. Save projects model points to the screen and
 * passes the anchors to the saved callback. Dispose restores the earlier viewpoint only while the
 * camera is unchanged, then calls the closed callback.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Color = System.Drawing.Color;
using View = Autodesk.Navisworks.Api.View;
namespace Lanrilor.Bcf.Navisworks {
 internal sealed class PlanOverlaySession : IDisposable {
  readonly Document _document; readonly Viewpoint _previous; readonly View _view; readonly IntPtr _viewport; readonly Overlay _overlay; readonly Form _tools;
  /// <summary>
  /// _camera holds the camera string captured just after the plan view is applied; Watch and
  /// Dispose compare the current camera against it.
  /// </summary>
  readonly Action<PlanVisualAnchor[]> _saved; readonly Action _closed; readonly double _mx,_my,_mz; string _camera; bool _disposed,_saving;
  [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(NativePoint p);
  [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr h);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint process);
  [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h,out NativeRect r);
  [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h,ref NativePoint p);
  readonly Timer _watch=new Timer{Interval=150}; readonly PlanAdjustmentControls _adjustments=new PlanAdjustmentControls();
  readonly Label _status=new Label{AutoSize=true}; readonly Button _save=new Button{Text="Enregistrer le calage",AutoSize=true};
  internal PlanOverlaySession(Document document,Bitmap image,double mx,double my,double mz,string level,PlanPortalRecord existing,Action<PlanVisualAnchor[]> saved,Action closed){
   _document=document;_view=document.ActiveView;_mx=mx;_my=my;_mz=mz;_saved=saved;_closed=closed;
   // The viewport is found from the window under the mouse cursor, so the cursor must be over the
   // model view when the session is created.
   _viewport=FindViewport(_view.Width,_view.Height);
   if(_viewport==IntPtr.Zero)throw new InvalidOperationException("La fenêtre de vue active n'a pas été identifiée. Recommencez en cliquant dans la maquette.");
   _previous=document.CurrentViewpoint.CreateCopy();
   try{
    using(var planSetup=_previous.CreateCopy()){
     // For a perspective view this is the visible height at the focal distance, 2·f·tan(fov/2);
     // with f=50 and HeightField=0.6 it gives about 30.9, and it is never below 1.
     double height=planSetup.Projection==ViewpointProjection.Orthographic?planSetup.HeightField:Math.Max(1,2*planSetup.FocalDistance*Math.Tan(planSetup.HeightField/2));
     if(double.IsNaN(height)||double.IsInfinity(height)||height<=0)height=100;
     // mx, my and mz are in meters and are multiplied by this factor to get document units.
     double unit=UnitConversion.ScaleFactor(Units.Meters,document.Units);
     planSetup.Projection=ViewpointProjection.Orthographic;planSetup.HeightField=height;
     planSetup.AlignDirection(new Vector3D(0,0,-1));planSetup.AlignUp(new Vector3D(0,1,0));
     // The camera sits above the target point by the view height, looking straight down with model
     // +Y pointing up on screen.
     planSetup.Position=new Point3D(mx*unit,my*unit,(mz*unit)+Math.Max(height,1));
     document.CurrentViewpoint.CopyFrom(planSetup);
    }
    using(var current=document.CurrentViewpoint.CreateCopy())_camera=current.GetCamera();
    _overlay=new Overlay(image){Bounds=ViewportBounds(),Opacity=.45};
    _overlay.LeftPixels=_view.Width*.1;_overlay.TopPixels=_view.Height*.1;
    // The starting scale makes the image span 80% of the view width: a 1000 px view and a 2000 px
    // image give 40%, clamped to 0.01–10000.
    _adjustments.ScalePercent=(decimal)Math.Max(.01,Math.Min(10000,_view.Width*.8/image.Width*100));
    _tools=new Form{Text="LANRILOR — Calage du plan · "+level,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FormBorderStyle=FormBorderStyle.FixedToolWindow,ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,BackColor=Color.FromArgb(244,247,247),Font=new Font("Segoe UI",9),Location=new Point(_overlay.Left,_overlay.Top)};
    var buttons=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(10),WrapContents=false};buttons.Controls.Add(_save);
    var cancel=new Button{Text="Annuler",AutoSize=true};buttons.Controls.Add(cancel);
    var stack=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};stack.Controls.Add(_adjustments);stack.Controls.Add(buttons);
    _status.Text="Glissez le PDF pour le déplacer · flèches : ajustement fin · Échap : annuler. Vue/coupe préparée à Z="+mz.ToString("0.###")+" m.";_status.MaximumSize=new Size(500,0);_status.Margin=new Padding(12,0,12,12);stack.Controls.Add(_status);_tools.Controls.Add(stack);
    _adjustments.Changed+=delegate{UpdateImage();};_save.Click+=delegate{Save();};cancel.Click+=delegate{Dispose();};
    _tools.FormClosed+=delegate{Dispose();};_overlay.FormClosed+=delegate{Dispose();};_tools.KeyPreview=true;_tools.KeyDown+=Keys;_overlay.KeyDown+=Keys;
    _watch.Tick+=delegate{Watch();};UpdateImage();
    // Three saved anchors restore the earlier placement: the first projects to the image's
    // top-left corner, and the screen distance to the second over the image width gives the scale
    // (500 px over 1000 px gives 50%), while its direction gives the angle.
    if(existing!=null && existing.anchors!=null && existing.anchors.Length==3){
     var first=Project(existing.anchors[0].x,existing.anchors[0].y);var second=Project(existing.anchors[1].x,existing.anchors[1].y);
     double existingScale=Math.Sqrt(Math.Pow(second.X-first.X,2)+Math.Pow(second.Y-first.Y,2))/image.Width*100;
     if(existingScale>=.01&&existingScale<=10000){_overlay.LeftPixels=first.X;_overlay.TopPixels=first.Y;_adjustments.ScalePercent=(decimal)existingScale;
      _adjustments.AngleDegrees=(decimal)(Math.Atan2(second.Y-first.Y,second.X-first.X)*180/Math.PI);UpdateImage();}
   }
   }catch{
    // Restores the viewpoint only if the same document is still active and open, releases whatever
    // was created, then rethrows.
    if(Autodesk.Navisworks.Api.Application.ActiveDocument==_document&&!_document.IsClear)_document.CurrentViewpoint.CopyFrom(_previous);
    _previous.Dispose();if(_overlay!=null)_overlay.Dispose();if(_tools!=null)_tools.Dispose();_watch.Dispose();throw;
   }
  }
  sealed class Owner : IWin32Window {internal Owner(IntPtr h){Handle=h;} public IntPtr Handle{get;}}
  /// <summary>
  /// Both forms are owned by the process main window so that they stay above it.
  /// </summary>
  internal void Show(){ var owner=new Owner(Process.GetCurrentProcess().MainWindowHandle);_overlay.Show(owner);_tools.Show(owner);_watch.Start();} 
  void UpdateImage(){_overlay.ImageScale=(double)_adjustments.ScalePercent/100;_overlay.Angle=(double)_adjustments.AngleDegrees;_overlay.Opacity=_adjustments.ImageOpacity;_overlay.Invalidate();}
  /// <summary>
  /// Converts model meters to overlay pixels. If +1 m along Y projects to a larger Y than the
  /// origin, the projection's Y axis points up, so it is flipped against the view height to match
  /// top-down form coordinates. A null projection throws.
  /// </summary>
  PointF Project(double x,double y){double toM=UnitConversion.ScaleFactor(Units.Meters,_document.Units);var center=_view.ProjectPoint(new Point3D(x*toM,y*toM,_mz*toM),false,false);var up=_view.ProjectPoint(new Point3D(_mx*toM,(_my+1)*toM,_mz*toM),false,false);var origin=_view.ProjectPoint(new Point3D(_mx*toM,_my*toM,_mz*toM),false,false);if(center==null||up==null||origin==null)throw new InvalidOperationException("Projection maquette indisponible.");return new PointF((float)center.X,(float)(up.Y>origin.Y?_view.Height-center.Y:center.Y));}
  void Watch(){if(_disposed)return;if(Autodesk.Navisworks.Api.Application.ActiveDocument!=_document||_document.IsClear){Dispose();return;}
   // Any camera change or resize invalidates the projection used for saving; nothing here turns
   // saving back on.
   using(var current=_document.CurrentViewpoint.CreateCopy())if(current.GetCamera()!=_camera ||ViewportBounds().Size!=_overlay.Size){_save.Enabled=false;_status.Text="La vue a changé : annulez et relancez le calage. Aucun enregistrement possible sur une projection différente.";return;}
   // Otherwise the overlay follows the viewport's current screen position.
   _overlay.Location=ViewportBounds().Location;
  }
  /// <summary>
  /// Watch runs first so a changed view is caught before projecting. The origin and points 1 m
  /// along X and Y give the pixel offsets per meter that are passed with the image placement.
  /// </summary>
  void Save(){if(_saving||!_save.Enabled)return;try{Watch();if(!_save.Enabled||_disposed)return;var o=Project(_mx,_my);var x=Project(_mx+1,_my);var y=Project(_mx,_my+1);
   var anchors=PlanVisualTransform.Anchors(_mx,_my,o.X,o.Y,x.X-o.X,x.Y-o.Y,y.X-o.X,y.Y-o.Y,_overlay.LeftPixels,_overlay.TopPixels,_overlay.Image.Width*_overlay.ImageScale,_overlay.Image.Height*_overlay.ImageScale,_overlay.Angle);
   // _saving stays true until SaveFailed is called; a failure while projecting shows its message
   // and allows a retry.
   _saving=true;_save.Enabled=false;_status.Text="Enregistrement serveur…";_saved(anchors);}catch(Exception error){_saving=false;_save.Enabled=true;_status.Text=error.Message;}}
  /// <summary>
  /// Keeps the current adjustment and turns saving back on with the given message.
  /// </summary>
  internal void SaveFailed(string message){_saving=false;_save.Enabled=true;_status.Text=message+" — ajustement conservé pour réessayer.";}
  /// <summary>
  /// Escape always closes the session. Arrow keys on the tool window are left to the adjustment
  /// controls while they have focus; Shift moves by 10 px instead of 1.
  /// </summary>
  void Keys(object sender,KeyEventArgs e){if(e.KeyCode==System.Windows.Forms.Keys.Escape){Dispose();return;}if(sender==_tools && _adjustments.ContainsFocus)return;int step=e.Shift?10:1;if(e.KeyCode==System.Windows.Forms.Keys.Left)_overlay.LeftPixels-=step;if(e.KeyCode==System.Windows.Forms.Keys.Right)_overlay.LeftPixels+=step;if(e.KeyCode==System.Windows.Forms.Keys.Up)_overlay.TopPixels-=step;if(e.KeyCode==System.Windows.Forms.Keys.Down)_overlay.TopPixels+=step;_overlay.Invalidate();}
  /// <summary>
  /// Dispose runs its steps once. The earlier viewpoint is restored only if the camera still
  /// matches the captured one, so if the user has navigated away that view is kept; the closed
  /// callback runs last.
  /// </summary>
  public void Dispose(){if(_disposed)return;_disposed=true;_watch.Stop();_watch.Dispose();if(Autodesk.Navisworks.Api.Application.ActiveDocument==_document&&!_document.IsClear)using(var current=_document.CurrentViewpoint.CreateCopy())if(current.GetCamera()==_camera)_document.CurrentViewpoint.CopyFrom(_previous);_previous.Dispose();if(_overlay!=null)_overlay.Dispose();if(_tools!=null)_tools.Dispose();if(_closed!=null)_closed();}
  /// <summary>
  /// Returns the screen rectangle of the viewport's client area, or Rectangle.Empty if its size
  /// cannot be read.
  /// </summary>
  Rectangle ViewportBounds(){NativeRect r;if(!GetClientRect(_viewport,out r))return Rectangle.Empty;NativePoint p=new NativePoint();ClientToScreen(_viewport,ref p);return new Rectangle(p.X,p.Y,r.Right-r.Left,r.Bottom-r.Top);} 
  /// <summary>
  /// Walks from the window under the cursor up through its parents and returns the first one whose
  /// client size equals the view's size. It returns zero if the chain leaves this process or no
  /// window matches.
  /// </summary>
  static IntPtr FindViewport(int width,int height){var mouse=System.Windows.Forms.Cursor.Position;var point=new NativePoint{X=mouse.X,Y=mouse.Y};IntPtr h=WindowFromPoint(point);
   while(h!=IntPtr.Zero){uint process;GetWindowThreadProcessId(h,out process);if((int)process!=Process.GetCurrentProcess().Id)return IntPtr.Zero;
    NativeRect r;if(GetClientRect(h,out r)&&r.Right-r.Left==width&&r.Bottom-r.Top==height)return h;h=GetParent(h);}
   return IntPtr.Zero;
  }
  [StructLayout(LayoutKind.Sequential)]struct NativePoint{public int X,Y;}
  [StructLayout(LayoutKind.Sequential)]struct NativeRect{public int Left,Top,Right,Bottom;}
  sealed class Overlay:Form{
   /// <summary>
   /// LeftPixels and TopPixels place the image's top-left corner in client pixels; _start, _left
   /// and _top record where a drag began.
   /// </summary>
   internal readonly Bitmap Image;internal double LeftPixels,TopPixels,ImageScale,Angle;Point _start;double _left,_top;
   /// <summary>
   /// The bitmap is copied, so the overlay owns and disposes its own image. Magenta is the
   /// transparency key, so unpainted areas show the model, and magenta pixels in the image also
   /// become transparent.
   /// </summary>
   internal Overlay(Bitmap image){Image=new Bitmap(image);FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;BackColor=Color.Magenta;TransparencyKey=Color.Magenta;
    DoubleBuffered=true;KeyPreview=true;Cursor=Cursors.SizeAll;}
   protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button!=MouseButtons.Left)return;_start=e.Location;_left=LeftPixels;_top=TopPixels;Capture=true;}
   /// <summary>
   /// Offsets are measured from the drag start: pressing at (100,100) and moving to (130,90) adds
   /// 30 to left and -10 to top.
   /// </summary>
   protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!Capture)return;LeftPixels=_left+e.X-_start.X;TopPixels=_top+e.Y-_start.Y;Invalidate();}
   protected override void OnMouseUp(MouseEventArgs e){Capture=false;base.OnMouseUp(e);}
   /// <summary>
   /// Translating, then rotating, then scaling means the image rotates and scales around its
   /// top-left corner at (LeftPixels, TopPixels).
   /// </summary>
   protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.TranslateTransform((float)LeftPixels,(float)TopPixels);e.Graphics.RotateTransform((float)Angle);e.Graphics.ScaleTransform((float)ImageScale,(float)ImageScale);e.Graphics.DrawImageUnscaled(Image,0,0);}
   protected override void Dispose(bool disposing){if(disposing)Image.Dispose();base.Dispose(disposing);}
  }
 }
}
