/*
 * Lists FlashCap capture devices as CameraInfo entries and reads the frame sizes a device
 * supports. Both methods enumerate the devices again on each call and address a device by its
 * position in the full, unfiltered descriptor list, so an index from GetCameraList stays valid for
 * GetSupportResolutions while the device order is unchanged. Failures are written to the console
 * and give an empty or partial list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FlashCap;

namespace RALNERA;

/// <summary>
/// 摄像头工具类 - 使用FlashCap库（支持分辨率选择）
/// </summary>
public class CameraInfo
{
    public string Name { get; set; }
    public int OpenCvId { get; set; }
    public int DeviceIndex { get; set; }
    public string MonikerString { get; set; }
    public bool IsVirtual { get; set; } // 是否为虚拟摄像头

    public override string ToString() => Name;
}

public static class CameraHelper
{
    /// <summary>
    /// 判断是否为虚拟摄像头（OBS、ManyCam、iVCam等）
    /// </summary>
    private static bool IsVirtualCameraName(string name)
    {
        // Matching is a case-insensitive substring search; null or blank names count as not
        // virtual.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string nameLower = name.ToLowerInvariant();
        return nameLower.Contains("virtual") ||
               nameLower.Contains("vcam") ||
               nameLower.Contains("obs") ||
               nameLower.Contains("camin");
    }

    /// <summary>
    /// 获取摄像头列表
    /// </summary>
    public static List<CameraInfo> GetCameraList()
    {
        var list = new List<CameraInfo>();
        try
        {
            var devices = new CaptureDevices();
            var descriptors = devices.EnumerateDescriptors().ToList();

            for (int i = 0; i < descriptors.Count; i++)
            {
                var desc = descriptors[i];
                
                // 过滤掉VFW设备
                if (desc.Description?.IndexOf("VideoForWindows", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                string name = desc.Name;
                bool isVirtual = IsVirtualCameraName(name);
                
                // OpenCvId and DeviceIndex keep i, the position among all descriptors including
                // skipped VFW ones, e.g. with a VFW entry first, the next camera gets index 1
                // while being the list's first item.
                list.Add(new CameraInfo
                {
                    Name = name,
                    OpenCvId = i,
                    DeviceIndex = i,
                    MonikerString = desc.ToString(),
                    IsVirtual = isVirtual
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"获取摄像头列表失败: {ex.Message}");
        }
        return list;
    }

    /// <summary>
    /// 获取摄像头数量
    /// </summary>
    public static int GetRealCount()
    {
        // Counts the non-VFW devices, virtual ones included, by enumerating the whole list again.
        return GetCameraList().Count;
    }

    /// <summary>
    /// 获取指定摄像头支持的分辨率列表
    /// </summary>
    public static List<Size> GetSupportResolutions(int deviceIndex)
    {
        var result = new List<Size>();
        try
        {
            var devices = new CaptureDevices();
            var descriptors = devices.EnumerateDescriptors().ToList();
            
            // An out-of-range index returns an empty list rather than throwing.
            if (deviceIndex < 0 || deviceIndex >= descriptors.Count)
                return result;
            
            // Sizes are deduplicated by value and sorted by pixel count, largest first, e.g.
            // 1920x1080 (2,073,600) before 1280x720 (921,600); equal areas keep the device's
            // order.
            var descriptor = descriptors[deviceIndex];
            
            // 从Characteristics属性获取支持的分辨率
            var sizes = descriptor.Characteristics
                .Where(c => c.Width > 0 && c.Height > 0)
                .Select(c => new Size(c.Width, c.Height))
                .Distinct()
                .OrderByDescending(s => s.Width * s.Height)
                .ToList();
            
            result.AddRange(sizes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"获取分辨率失败: {ex.Message}");
        }
        
        return result;
    }
}
