using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.reflection.wrapper
{
    public interface IProxyInvocationHandler
    {
        Object Invoke(Object proxy, MethodInfo method, Object[] parameters, Type[] atypTgtMethod);
    }
}

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.util
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public IntPtr hWnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ParentProcessUtilities
    {
        // These members must match PROCESS_BASIC_INFORMATION
        internal IntPtr Reserved1;
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;
    }
}

namespace vs.com.dalbero.pdss.mvc.util
{
    public enum Method
    {
        POST,
        PUT,
        GET
    }
}

namespace vs.com.galretro.pam.util
{
    /// <summary>
    /// 可实现点播指令调用接口，包括指令移除添加运行等。
    /// </summary>
    public interface IPAMConsole
    {
        /// <summary>
        /// 传参赋值请使用构造函数，设置拥有者。
        /// </summary>
        Object Owner { get; set; }

        /// <summary>
        /// 设置时间 -1为执行 0 关闭 &gt; 0时间 毫秒值
        /// </summary>
        /// <param name="Times">执行次数 -1为执行 0 关闭 &gt; 0时间 毫秒值</param>
        /// <param name="Delay">onBeforeCommand onAfterCommand 以及 onError执行的时间差</param>
        void setLoop(int Times, int Delay);

        /// <summary>
        /// 手动执行命令
        /// </summary>
        /// <param name="asInput">可以是单条数组如:{"a", "b", "c"} 也可以是多行如: { "a", "b", "c" }, { "d", "e", "f" }, { "g", "h", "i" }等同与 a b c d e f g h i</param>
        /// <returns>成功则为 true 否则 false</returns>
        bool execute(String[] asInput, out PAMConsoleCommand ddsccTgt);

        /// <summary>
        /// 启动点播系统。
        /// </summary>
        void start();

        /// <summary>
        /// 关闭点播系统。
        /// </summary>
        /// <param name="IsForced">true：强制关闭系统.  false：无指令执行之后关闭。</param>
        void stop(Boolean IsForced);

        /// <summary>
        /// 获取指令
        /// </summary>
        /// <param name="sCmd">指令前缀</param>
        /// <returns></returns>
        PAMConsoleCommand getCommand(String sCmd);

        /// <summary>
        /// 添加指令或者更新指令
        /// </summary>
        /// <param name="ddscc">指令实体</param>
        void addCommand(PAMConsoleCommand ddscc);

        /// <summary>
        /// 当PODConsole打开时
        /// </summary>
        event Action onOpened;

        /// <summary>
        /// 当PODConsole关闭时
        /// </summary>
        event Action onClosed;

        /// <summary>
        /// 当PODConsole执行指令之前
        /// </summary>
        event Func<String[], Boolean> onBeforeCommand;

        /// <summary>
        /// 当PODConsole执行指令完成之后
        /// </summary>
        event Func<String[], Boolean, Boolean> onAfterCommand;

        /// <summary>
        /// 当PODConsole执行指令出错
        /// </summary>
        event Func<String[], Boolean, Boolean> onError;
    }

    /// <summary>
    /// 指令实体，由IPAMConsole传递。
    /// </summary>
    public class PAMConsoleCommand
    {
    }

    public enum PAMConsoleType : uint
    {
        CONSOLE_BOX = 0x00000000
    };
}
