/*
 * Declares the managed entry points into the native AviWrapperImageProcess.dll image-processing
 * library and the callback signatures that library calls back through. Each function returns a
 * status enum and takes its settings either as ref structs or as raw IntPtr blocks that the caller
 * lays out in unmanaged memory. Problems are reported to the caller through an
 * AVISP_NOTIFY_CALLBACK or a preview callback delegate. Image-buffer nodes are opaque native
 * handles: the Construct functions write a new handle into a ref IntPtr, and the Get, Transfer,
 * SpecialOperation and Destruct functions take that handle back. The exported functions use
 * StdCall while the callback delegates use Cdecl, so each side must keep its own convention.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public class AviIPWrapper
{
    /// <summary>
    /// Init takes a mode enum and DeInit takes nothing; no managed state is kept here, so any
    /// ordering between them is left to the native library and its callers.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Init", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Init(ENUM_AVIWRAPPERIP_INIT_MODE enModeIn);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DeInit", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DeInit();
    /// <summary>
    /// No EntryPoint is given, so the runtime looks the function up by this method's own name;
    /// CharSet.Unicode sends the tool path as a UTF-16 string.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_SetRecognizeTool(ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRecognizeToolIn, string szRecognizeToolPathIn);
    /// <summary>
    /// The config struct goes by ref, so native code reads it and may write it in place, while
    /// pSetting is an untyped pointer. A delegate passed here must stay referenced by managed code
    /// for as long as native code may call it after the call returns, or the garbage collector can
    /// reclaim it.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DoImageProcess", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DoImageProcess(ref ST_AVIWRAPPERIP_IP_CONFIG stConfig, System.IntPtr pSetting, AVISP_NOTIFY_CALLBACK pfnExpCB, System.IntPtr pExceptionCBParam);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DecoratorDoImageProcess", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DecoratorDoImageProcess(System.IntPtr stConfigSetting, AVISP_NOTIFY_CALLBACK pfnExpCB, System.IntPtr pExceptionCBParam);
    /// <summary>
    /// The GeneralIPSettingNode variants take a pointer to a settings list instead of a single
    /// config. The file version also takes file info by ref, and the Buf version takes a native
    /// buffer pointer.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DecoratorDoImageProcess_GeneralIPSettingNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DecoratorDoImageProcess_GeneralIPSettingNode(System.IntPtr pSettingList, ref ST_AVIWRAPPERIP_IP_FILE_INFO pFileInfo, AVISP_NOTIFY_CALLBACK pfnExpCB, System.IntPtr pExceptionCBParam);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DecoratorDoImageProcessBuf_GeneralIPSettingNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DecoratorDoImageProcessBuf_GeneralIPSettingNode(System.IntPtr pBuf, System.IntPtr pSettingList, AVISP_NOTIFY_CALLBACK pfnExpCB, System.IntPtr pExceptionCBParam);
    /// <summary>
    /// The three permission checks share a ref permission-info struct that native code can write
    /// into. They differ only in whether the settings arrive as a typed setting, an IP config block
    /// or a settings list.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_CheckIPSettingPermission", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_CheckIPSettingPermission(ref ST_AVIWRAPPERIP_PERMISSIONINFO pPermissionInfo, ENUM_AVIWRAPPERIP_PROCESS_GENERAL_TYPE enImageProcess, System.IntPtr pSetting);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_CheckIPSettingPermission_IPConfigSetting", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_CheckIPSettingPermission_IPConfigSetting(ref ST_AVIWRAPPERIP_PERMISSIONINFO pPermissionInfo, System.IntPtr pstIPConfigSetting);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_CheckIPSettingPermission_GeneralIPSettingNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_CheckIPSettingPermission_GeneralIPSettingNode(ref ST_AVIWRAPPERIP_PERMISSIONINFO pPermissionInfo, System.IntPtr pSettingList);
    /// <summary>
    /// MarshalAs FunctionPtr hands the delegate over as a raw native function pointer. If the
    /// library stores it for later preview events, the delegate must be kept referenced until
    /// Preview_DeInit.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Preview_Init", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Preview_Init([MarshalAs(UnmanagedType.FunctionPtr)] AVIWRAPPERIP_PREVIEW_EXCEPTION_FUNC pfnPreviewCB, System.IntPtr pHandle);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Preview_DeInit", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Preview_DeInit();
    /// <summary>
    /// The preview image comes either from a file path sent as UTF-16 or from an image-object
    /// parameter through SetImageBuf. Both take the same kind of untyped setting pointer, and
    /// DoAction takes its own config pointer.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Preview_SetImage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Preview_SetImage(string szImagePathIn, IntPtr pSetting);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Preview_SetImageBuf", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Preview_SetImageBuf(ST_AVIWRAPPERIP_IMGOBJECT_PARAM stImgObjectParam, IntPtr pSetting);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_Preview_DoAction", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_Preview_DoAction(IntPtr pstPreviewConfig);
    /// <summary>
    /// ref IntPtr lets native code write the new node handle into the caller's variable; pBufParam
    /// and pParam are untyped pointers to parameter blocks that the caller lays out.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_ConstructImgBufNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_ConstructImgBufNode(ref IntPtr ppImgBufNode, ENUM_AVIWRAPPERIP_BUFFERNODE_TYPE enType, IntPtr pBufParam);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_ConstructImgBufNodeFromFile", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_ConstructImgBufNodeFromFile(ref IntPtr ppImgBufNode, IntPtr pParam);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DestructImgBufNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DestructImgBufNode(ref IntPtr ppImgBufNode);
    /// <summary>
    /// ppBuf receives a buffer address by ref, while pBufSize is a plain pointer, so the caller
    /// must supply memory for the size value that stays valid during the call.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_GetPtrFromImgBufNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_GetPtrFromImgBufNode(IntPtr pImgBufNode, ref IntPtr ppBuf, IntPtr pBufSize);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_GetMetadataFromImgBufNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_GetMetadataFromImgBufNode(IntPtr pImgBufNode, ref IntPtr ppMetaData);
    /// <summary>
    /// Metadata comes back as its own pointer, with a destructor separate from the node's.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_DestructImgBufMetadata", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_DestructImgBufMetadata(ref IntPtr ppMetaData);
    /// <summary>
    /// Transfer and SpecialOperation take the node handle by ref, so native code can overwrite the
    /// caller's handle; code holding a copy of the old value should reread the variable after the
    /// call.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_TransferImgBufNode", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_TransferImgBufNode(ref IntPtr ppImgBufNode, IntPtr pTransferParam);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_ImgBufNodeSpecialOperation", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_ImgBufNodeSpecialOperation(ref IntPtr ppImgBufNode, IntPtr pOperationParam);
    /// <summary>
    /// The _OutBufPtr variants return both a node handle and a buffer address through ref in one
    /// call, plus a size through a caller-supplied pointer.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_ConstructImgBufNode_OutBufPtr", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_ConstructImgBufNode_OutBufPtr(ref IntPtr ppImgBufNode, ENUM_AVIWRAPPERIP_BUFFERNODE_TYPE enType, IntPtr pBufParam, ref IntPtr ppBuf, IntPtr pBufSize);
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_ConstructImgBufNodeFromFile_OutBufPtr", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_ConstructImgBufNodeFromFile_OutBufPtr(ref IntPtr ppImgBufNode, IntPtr pParam, ref IntPtr ppBuf, IntPtr pBufSize);
    /// <summary>
    /// The page count is written into the caller's uint through ref, and the path is sent as
    /// UTF-16.
    /// </summary>
    [DllImport("AviWrapperImageProcess.dll", EntryPoint = "AviWrapperIP_AmountOfPageInFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_AVIWRAPPERIP_STATUS AviWrapperIP_AmountOfPageInFile(string szFilePath, ref uint pAmountOfPage);

    /// <summary>
    /// enExcOpIn is ref, so the handler can write an option back for the native caller to read
    /// after the handler returns; the other IntPtr parameters carry untyped data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void AVISP_NOTIFY_CALLBACK(System.IntPtr pHandle, ENUM_AVIWRAPPERIP_EXCEPTION_CODE enExcCodeOut, ref ENUM_AVIWRAPPERIP_EXC_OPT enExcOpIn, System.IntPtr pParam1Out, System.IntPtr pParam2Out, System.IntPtr pResultConfig);
    /// <summary>
    /// Cdecl callback that receives a context pointer and two untyped parameters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void AVIWRAPPERIP_PERMISSIONOTHER_FUNC(System.IntPtr pCBParam, System.IntPtr pParam1, System.IntPtr pParam2);
    /// <summary>
    /// Unlike AVISP_NOTIFY_CALLBACK, the preview callback receives its option by value, so the
    /// handler cannot send a choice back through it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void AVIWRAPPERIP_PREVIEW_EXCEPTION_FUNC(System.IntPtr pHandle, ENUM_AVIWRAPPERIP_EXCEPTION_CODE enExcCodeOut, ENUM_AVIWRAPPERIP_PREVIEW_EXC_OPT enExcPreviewIn, System.IntPtr pResultConfig);
}
