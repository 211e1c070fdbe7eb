using System.Diagnostics;
using System.Reflection;

namespace BatteryTester_BT1100
{
    /// <summary>
    ///     找出呼叫Logger.e / Logger.i的method: "Class.Method" 與行號 (from the stack)
    /// </summary>
    public class CallingMethod
    {
        public string MethodName { get; private set; }

        public int LineNumber { get; private set; }

        public CallingMethod()
        {
            foreach (StackFrame objFrame in new StackTrace(true).GetFrames())
            {
                MethodBase objMethod = objFrame.GetMethod();

                // The frames of the logger itself are passed over.
                if (objMethod.DeclaringType == typeof(CallingMethod) || objMethod.DeclaringType == typeof(Logger))
                {
                    continue;
                }

                MethodName = objMethod.DeclaringType.Name + "." + objMethod.Name;
                LineNumber = objFrame.GetFileLineNumber();
                return;
            }
        }
    }
}
