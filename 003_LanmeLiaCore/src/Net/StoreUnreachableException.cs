namespace LanmeLia.Core.Net;

/// <summary>Lỗi không kết nối được tới máy lưu trữ (mạng hoặc máy đang bảo trì).</summary>
public class StoreUnreachableException(string message, Exception inner) : IOException(message, inner) { }
