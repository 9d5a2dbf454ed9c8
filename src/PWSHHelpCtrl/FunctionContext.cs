using System;

namespace PWSHHelpCtrl
{
    // a function of the debugged script and the lines it spans (AddFunctionContext)
    class FunctionContext
    {
        public string Name;
        public Int64 StartLine;
        public Int64 EndLine;
    }
}
