using System;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    public class ScriptTests
    {
        [Fact]
        public void RunScriptWritesOutputLinesToTheWindow()
        {
            using (Editor Editor = new Editor())
            {
                Assert.Contains("hello 42", Editor.Run("'hello ' + (40 + 2)"));
            }
        }
    }
}
