/*
 * Renders one page of a PDF byte array into an Avalonia bitmap, using the Windows Runtime PDF
 * engine through raw COM vtable calls. Render checks its input and makes sure the work runs on an
 * STA thread. RenderCore writes the PDF to a temporary directory and opens it through the
 * StorageFile and PdfDocument factories. It reads the page count and size, renders into a
 * file-backed stream sized for the screen DPI, then decodes the file and scales the image to the
 * requested box. Pointers that outlive a helper go into an owned list and HSTRINGs into a strings
 * list; RenderCore's finally block frees both, and Wait polls each asynchronous operation while
 * pumping window messages.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Belretor.Desktop.Publishing;
public static class WindowsPdfPages
{
 /// <summary>
 /// Interface identifiers for activation and QueryInterface calls; each one is used by a single
 /// helper below.
 /// </summary>
 private static readonly Guid DocumentStatics=new("433A0B5F-C007-4788-90F2-08143D922599");
 private static readonly Guid StorageFileStatics=new("5984C710-DAF2-43C8-8BB4-A4D3EACFD03F");
 private static readonly Guid RenderOptionsId=new("3C98056F-B7CF-4C29-9A04-52D90267F425");
 private static readonly Guid RandomAccessStreamId=new("905A0FE1-BC53-11DF-8C49-001E4FC686DA");
 private static readonly Guid AsyncInfoId=new("00000036-0000-0000-C000-000000000046");
 private static readonly Guid ClosableId=new("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
 [DllImport("combase.dll")] private static extern int RoInitialize(int initType);
 [DllImport("combase.dll")] private static extern void RoUninitialize();
 [DllImport("combase.dll")] private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string source,int length,out IntPtr hstring);
 [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr hstring);
 [DllImport("user32.dll")] private static extern bool PeekMessage(out NativeMessage message,IntPtr window,uint filterMin,uint filterMax,uint remove);
 [DllImport("user32.dll")] private static extern bool TranslateMessage(ref NativeMessage message);
 [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref NativeMessage message);
 [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr className,ref Guid iid,out IntPtr factory);
 [DllImport("combase.dll")] private static extern int RoActivateInstance(IntPtr className,out IntPtr instance);
 [DllImport("shcore.dll",CharSet=CharSet.Unicode)] private static extern int CreateRandomAccessStreamOnFile(string path,uint accessMode,ref Guid iid,out IntPtr stream);
 [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
 [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window,IntPtr dc);
 [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr dc,int index);
 /// <summary>
 /// Accepts maxWidth from 100 to 2400 pixels; the page index is checked later, against the
 /// document's real page count.
 /// </summary>
 public static PdfPagePreview Render(byte[] pdf,int page,int maxWidth=900)
 {
  if(!OperatingSystem.IsWindows())
   throw new PlatformNotSupportedException("PDF preview uses the operating system's PDF engine.");
  if(maxWidth<100||maxWidth>2400)
   throw new ArgumentOutOfRangeException(nameof(maxWidth));
  if(pdf is null||pdf.Length==0)
   throw new InvalidDataException("The export did not contain a readable PDF.");
  // On an STA thread the work runs inline. Otherwise a dedicated STA thread does it, and the
  // caller blocks until that thread finishes.
  if(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA)
   return RenderCore(pdf,page,maxWidth);
  PdfPagePreview? result=null; Exception? failure=null;
  // The lambda stores either a result or the exception, and Join makes both visible to this
  // thread. IsBackground keeps a hung render from holding the process open.
  Thread thread=new(()=>{try{result=RenderCore(pdf,page,maxWidth);}catch(Exception error){failure=error;}}){IsBackground=true};
  thread.SetApartmentState(ApartmentState.STA);
  thread.Start();
  thread.Join();
  // Rethrowing through ExceptionDispatchInfo keeps the worker thread's stack trace.
  if(failure is not null)
   ExceptionDispatchInfo.Capture(failure).Throw();
  return result!;
 }
 private static PdfPagePreview RenderCore(byte[] pdf,int page,int maxWidth)
 {
  // owned holds COM pointers in the order they were acquired, and strings holds HSTRINGs. The
  // finally block releases owned in reverse order and then deletes the strings.
  List<IntPtr> owned=new(); List<IntPtr> strings=new();
  var directory=Directory.CreateTempSubdirectory("belretor-pdf-preview-").FullName;
  bool initialized=false;
  try
  {
   // initialized is true only when this call's RoInitialize succeeded, so RoUninitialize in
   // finally balances it exactly.
   initialized=EnsureRuntime();
   var source=Path.Combine(directory,"book.pdf");
   File.WriteAllBytes(source,pdf);
   IntPtr document=Open(source,owned,strings);
   Check(Slot<GetUInt>(document,7)(document,out uint count),"PDF page count");
   // The checked cast throws OverflowException instead of wrapping when the count is above
   // int.MaxValue.
   int pages=checked((int)count);
   if(page<0||page>=pages)
    throw new ArgumentOutOfRangeException(nameof(page));
   Check(Slot<GetPage>(document,6)(document,(uint)page,out IntPtr pdfPage),"PDF page");
   Keep(owned,pdfPage);
   Check(Slot<GetSize>(pdfPage,10)(pdfPage,out NativeSize size),"PDF page size");
   // Pages taller than 20 times their width are rejected. For a 612×792 page with maxWidth 900,
   // the height is ceil(792/612×900) = 1165.
   if(size.Width<=0||size.Height<=0||size.Height/size.Width>20)
    throw new InvalidDataException("This PDF page has invalid dimensions.");
   int height=checked((int)Math.Ceiling(size.Height/size.Width*maxWidth));
   if(height<1)
    throw new InvalidDataException("This PDF page has invalid dimensions.");
   // At 144 DPI the scale is 1.5, so the renderer is asked for 600×777. Fit later brings the
   // result back to 900×1165.
   double densityScale=RasterDpi()/96d;
   int nativeWidth=Math.Max(1,(int)Math.Round(maxWidth/densityScale));
   int nativeHeight=Math.Max(1,(int)Math.Round(height/densityScale));
   // The rendered image goes to a file-backed stream that the renderer fills asynchronously.
   string imagePage=Path.Combine(directory,"page.bin");
   // WriteAllBytes creates or truncates the file, so the stream opens on an empty file.
   File.WriteAllBytes(imagePage,Array.Empty<byte>());
   IntPtr image=OpenFile(imagePage,true,owned);
   IntPtr options=Options(nativeWidth,nativeHeight,owned,strings);
   // The render call returns an asynchronous action. Wait polls it, and the slot-8 call then
   // reports the action's own HRESULT through Check.
   Check(Slot<RenderPage>(pdfPage,7)(pdfPage,image,options,out IntPtr operation),"PDF render");
   Keep(owned,operation);
   Wait(operation);
   Check(Slot<ActionResults>(operation,8)(operation),"PDF render result");
   // The stream is closed and dropped before File.ReadAllBytes reads the same path. Drop also
   // removes it from owned, so finally does not release it a second time.
   Close(image);
   Drop(owned,image);
   var raw=File.ReadAllBytes(imagePage);
   var bitmap=Fit(Decode(raw),maxWidth,height);
   return new(bitmap,pages);
  }
  finally
  {
   // Reverse order releases each later object before the objects it was obtained from.
   for(int i=owned.Count-1;i>=0;i--) Release(owned[i]);
   foreach(var value in strings) WindowsDeleteString(value);
   if(initialized) RoUninitialize();
   // Cleanup failures are swallowed, so they cannot replace the returned preview or an exception
   // already in flight.
   try{Directory.Delete(directory,true);}
   catch(IOException){}
   catch(UnauthorizedAccessException){}
  }
 }
 private static IntPtr OpenFile(string path,bool readWrite,List<IntPtr> com)
 {
  var iid=RandomAccessStreamId;
  // readWrite maps to access mode 1, and read-only maps to 0.
  Check(CreateRandomAccessStreamOnFile(path,readWrite?1u:0,ref iid,out IntPtr stream),"PDF preview file");
  Keep(com,stream);
  return stream;
 }
 private static void Drop(List<IntPtr> com,IntPtr pointer)
 {
  Release(pointer);
  com.Remove(pointer);
 }
 /// <summary>
 /// Works in two stages, each using the same Begin, Wait and GetObject pattern. First the
 /// StorageFile statics open the path as a storage file. Then the PdfDocument statics load a
 /// document from that file.
 /// </summary>
 private static IntPtr Open(string path,List<IntPtr> com,List<IntPtr> strings)
 {
  IntPtr files=Factory("Windows.Storage.StorageFile",StorageFileStatics,com,strings);
  Check(Slot<Begin>(files,6)(files,NativeString(path,strings),out IntPtr file),"PDF file");
  Keep(com,file); Wait(file);
  Check(Slot<GetObject>(file,8)(file,out IntPtr storage),"PDF file");
  Keep(com,storage);
  IntPtr factory=Factory("Windows.Data.Pdf.PdfDocument",DocumentStatics,com,strings);
  Check(Slot<Begin>(factory,6)(factory,storage,out IntPtr load),"PDF open");
  Keep(com,load); Wait(load);
  Check(Slot<GetObject>(load,8)(load,out IntPtr document),"PDF document");
  Keep(com,document);
  return document;
 }
 /// <summary>
 /// Activates a render-options instance and queries it for the options interface; both pointers are
 /// kept in owned. It then sets the width, the height, an opaque white background and the byte the
 /// code labels contrast.
 /// </summary>
 private static IntPtr Options(int width,int height,List<IntPtr> com,List<IntPtr> strings)
 {
  IntPtr value=IntPtr.Zero;
  if(RoActivateInstance(NativeString("Windows.Data.Pdf.PdfPageRenderOptions",strings),out value)<0||value==IntPtr.Zero)
   Unavailable();
  Keep(com,value);
  IntPtr options=Query(value,RenderOptionsId,com);
  Check(Slot<PutUInt>(options,9)(options,(uint)width),"PDF width");
  Check(Slot<PutUInt>(options,11)(options,(uint)height),"PDF height");
  // All four channels are 255, so the A,R,G,B field order makes no difference here.
  Check(Slot<PutColor>(options,13)(options,new NativeColor(255,255,255,255)),"PDF background");
  Check(Slot<PutByte>(options,15)(options,1),"PDF contrast");
  return options;
 }
 private static IntPtr Factory(string className,Guid iid,List<IntPtr> com,List<IntPtr> strings)
 {
  IntPtr name=NativeString(className,strings), value=IntPtr.Zero;
  // Activation failure is reported as PlatformNotSupportedException, the same as a non-Windows
  // system.
  if(RoGetActivationFactory(name,ref iid,out value)<0||value==IntPtr.Zero)
   Unavailable();
  Keep(com,value);
  return value;
 }
 /// <summary>
 /// Polls the operation's status: 1 returns, 2 means cancelled, and 3 reads the error code and
 /// throws. Any other value keeps waiting for up to 30 seconds. The async interface pointer is not
 /// added to owned and is released here.
 /// </summary>
 private static void Wait(IntPtr operation)
 {
  IntPtr async=Query(operation,AsyncInfoId,null);
  try
  {
   long deadline=Environment.TickCount64+30000;
   while(true)
   {
    // Pumping before each check lets messages posted to this STA thread be handled while the
    // operation is running.
    Pump();
    Check(Slot<GetStatus>(async,7)(async,out int status),"PDF status");
    if(status==1) return;
    if(status==2) throw new InvalidOperationException("The PDF preview was cancelled.");
    if(status==3)
    {
     // The HRESULT of this call is ignored; the error code is formatted as eight hex digits.
     Slot<GetError>(async,8)(async,out int error);
     throw new InvalidDataException("The export did not contain a readable PDF (0x"+error.ToString("X8")+").");
    }
    if(Environment.TickCount64>deadline)
     throw new InvalidOperationException("The PDF preview image could not be created.");
    Thread.Sleep(10);
   }
  }
  finally{Release(async);}
 }
 /// <summary>
 /// Passes through data with a PNG signature or a "BM" prefix unchanged. Any other data must begin
 /// with a 40-byte info header, and a 14-byte file header is put in front of it.
 /// </summary>
 private static byte[] AsImage(byte[] raw)
 {
  // A bare DIB starting with a BITMAPINFOHEADER gets a BMP file header,
  // since Avalonia expects a real BMP/PNG/JPEG stream.
  if(raw.Length>=8&&raw[0]==0x89&&raw[1]==(byte)'P')
   return raw;
  if(raw.Length>=2&&raw[0]==(byte)'B'&&raw[1]==(byte)'M')
   return raw;
  if(raw.Length<40||BitConverter.ToUInt32(raw,0)!=40)
   throw new InvalidOperationException("The PDF preview image could not be created.");
  var image=new byte[14+raw.Length];
  image[0]=(byte)'B'; image[1]=(byte)'M';
  // Holds the total file size, for example 1014 for a 1000-byte DIB.
  BitConverter.TryWriteBytes(image.AsSpan(2),image.Length);
  // Pixel data is declared to start at 54, which is 14 + 40, directly after the info header.
  BitConverter.TryWriteBytes(image.AsSpan(10),54);
  raw.CopyTo(image.AsSpan(14));
  return image;
 }

 // Logical horizontal screen DPI, never below 96.
 private static int RasterDpi()
 {
  // A null window gives the screen DC, which the finally block releases. DPI values below 96 are
  // raised to 96, so densityScale is never below 1.
  IntPtr dc=GetDC(IntPtr.Zero);
  try
  {
   int value=GetDeviceCaps(dc,88);
   return value>=96?value:96;
  }
  finally{ReleaseDC(IntPtr.Zero,dc);}
 }

 // Present a stable page box whatever size the native renderer supplied.
 private static Avalonia.Media.Imaging.Bitmap Fit(
  Avalonia.Media.Imaging.Bitmap source,int width,int height)
 {
  // When the size already matches, the source bitmap is returned itself. Otherwise it is stretched
  // into a new 96-DPI target and disposed, and the caller owns whichever bitmap comes back.
  if(source.PixelSize.Width==width&&source.PixelSize.Height==height)
   return source;
  var target=new Avalonia.Media.Imaging.RenderTargetBitmap(
   new Avalonia.PixelSize(width,height),new Avalonia.Vector(96,96));
  using(var context=target.CreateDrawingContext())
  {
   context.DrawImage(source,new Avalonia.Rect(0,0,width,height));
  }
  source.Dispose();
  return target;
 }

 /// <summary>
 /// Turns an empty buffer, and any of the listed decode exceptions, into one
 /// InvalidOperationException with a uniform message. The cause is kept as the inner exception.
 /// </summary>
 private static Avalonia.Media.Imaging.Bitmap Decode(byte[] bytes)
 {
  try
  {
   if(bytes.Length==0)
    throw new InvalidOperationException("The PDF preview image could not be created.");
   using var stream=new MemoryStream(AsImage(bytes),false);
   return new(stream);
  }
  catch(Exception error) when(error is ArgumentException or NotSupportedException
   or InvalidOperationException or IOException)
  {
   throw new InvalidOperationException("The PDF preview image could not be created.",error);
  }
 }
 private static void Close(IntPtr instance)
 {
  var iid=ClosableId;
  // Objects that do not support the closable interface are left alone.
  if(Slot<QueryInterface>(instance,0)(instance,ref iid,out IntPtr closable)<0||closable==IntPtr.Zero)
   return;
  try{Slot<CloseObject>(closable,6)(closable);}
  finally{Release(closable);}
 }
 /// <summary>
 /// The IID is copied into a local so it can be passed by ref. With owned set to null, the caller
 /// must release the result, as Wait does.
 /// </summary>
 private static IntPtr Query(IntPtr instance,Guid iid,List<IntPtr>? owned)
 {
  var original=iid;
  IntPtr value=IntPtr.Zero;
  int result=Slot<QueryInterface>(instance,0)(instance,ref original,out value);
  if(result<0||value==IntPtr.Zero)
   throw new InvalidOperationException("The PDF preview image could not be created (0x"+result.ToString("X8")+").");
  if(owned is not null) Keep(owned,value);
  return value;
 }
 private static void Pump()
 {
  // A null window and a 0..0 filter take pending messages for every window of this thread.
  while(PeekMessage(out NativeMessage message,IntPtr.Zero,0,0,1))
  {
   TranslateMessage(ref message);
   DispatchMessage(ref message);
  }
 }
 private static IntPtr NativeString(string value,List<IntPtr> strings)
 {
  // The length is counted in UTF-16 chars. The handle goes into strings and is deleted in
  // RenderCore's finally.
  Check(WindowsCreateString(value,value.Length,out IntPtr result),"Windows Runtime string");
  strings.Add(result);
  return result;
 }
 private static void Keep(List<IntPtr> owned,IntPtr pointer)
 {
  // Skipping null pointers means the release loop never calls through a zero pointer.
  if(pointer!=IntPtr.Zero) owned.Add(pointer);
 }
 private static void Release(IntPtr pointer)
 {
  // Slot 2 is IUnknown's Release; the returned reference count is ignored.
  if(pointer!=IntPtr.Zero) Slot<ReleasePointer>(pointer,2)(pointer);
 }
 private static void Unavailable()
 {
  throw new PlatformNotSupportedException("PDF preview uses the operating system's PDF engine.");
 }
 private static bool EnsureRuntime()
 {
  // A non-negative result means this call initialized the runtime and must be balanced. One
  // specific failure code is tolerated but returns false, so RoUninitialize is skipped. Every
  // other failure throws.
  int result=RoInitialize(0);
  if(result<0&&result!=unchecked((int)0x80010106))
   Unavailable();
  return result>=0;
 }
 private static int Check(int hr,string action)
 {
  if(hr<0)
   throw new InvalidOperationException(action+" failed (0x"+hr.ToString("X8")+").");
  return hr;
 }
 /// <summary>
 /// Reads the vtable pointer stored at the start of the object, then the function pointer in that
 /// slot. For example, slot 7 on 64-bit is byte offset 56.
 /// </summary>
 private static TDelegate Slot<TDelegate>(IntPtr instance,int slot) where TDelegate:Delegate
 {
  var table=Marshal.ReadIntPtr(instance);
  return Marshal.GetDelegateForFunctionPointer<TDelegate>(Marshal.ReadIntPtr(table,slot*IntPtr.Size));
 }
 private readonly struct NativeSize
 {
  public readonly float Width,Height;
  public NativeSize(float width,float height){Width=width;Height=height;}
 }
 private readonly struct NativeColor
 {
  public readonly byte A,R,G,B;
  public NativeColor(byte a,byte r,byte g,byte b){A=a;R=r;G=g;B=b;}
 }
 private struct NativeMessage
 {
  public IntPtr Window;public uint Message;public nuint WParam;public IntPtr LParam;
  public uint Time;public int X;public int Y;
 }
 /// <summary>
 /// Each delegate takes the interface pointer as self and returns an HRESULT; ReleasePointer
 /// returns the new reference count instead.
 /// </summary>
 private delegate int QueryInterface(IntPtr self,ref Guid iid,out IntPtr result);
 private delegate uint ReleasePointer(IntPtr self);
 private delegate int Begin(IntPtr self,IntPtr input,out IntPtr operation);
 private delegate int GetObject(IntPtr self,out IntPtr result);
 private delegate int GetStatus(IntPtr self,out int status);
 private delegate int GetError(IntPtr self,out int error);
 private delegate int GetUInt(IntPtr self,out uint value);
 private delegate int PutUInt(IntPtr self,uint value);
 private delegate int PutColor(IntPtr self,NativeColor color);
 private delegate int PutByte(IntPtr self,byte value);
 private delegate int GetPage(IntPtr self,uint index,out IntPtr page);
 private delegate int GetSize(IntPtr self,out NativeSize size);
 private delegate int RenderPage(IntPtr self,IntPtr stream,IntPtr options,out IntPtr action);
 private delegate int ActionResults(IntPtr self);
 private delegate int CloseObject(IntPtr self);
}
