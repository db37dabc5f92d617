/*
 * Unit tests pin down the launcher rule model: the codes and flags that Result factories set, that
 * Result objects are shared per error code, how StartInfo validates and formats itself, and that
 * Context needs both its parts. The Result pool is state shared across tests, so each test uses
 * its own error codes to avoid changing another test's pooled object.
 */
using System;
using LEGO.App.Launcher.Rule.Interface;
using LEGO.App.Launcher.Rule.Model;
using Xunit;

namespace LEGO.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// An empty stub, so that Context can get a non-null view controller without other
        /// dependencies.
        /// </summary>
        class ViewController : IViewController
        {
        }

        [Fact]
        public void ResultsCarryTheirCodesAndKinds()
        {
            var success = Result.Success();
            Assert.Equal(0u, success.ErrorCode);
            Assert.True(success.IsSuccess());
            Assert.False(success.IsError() || success.IsQuit() || success.ExitApplication);

            var error = Result.Error(0xE1000001u, "disk full");
            Assert.Equal("disk full", error.ErrorMessage);
            Assert.True(error.IsError() && error.IsUnexpectedError && error.ExitApplication);
            Assert.False(error.IsSuccess() || error.IsQuit());

            var exception = Result.Exception(new InvalidOperationException("boom"));
            // An exception result gets a fixed code and takes the exception's message.
            Assert.Equal(0xE0000003u, exception.ErrorCode);
            Assert.Equal("boom", exception.ErrorMessage);
            Assert.True(exception.IsError() && exception.ExitApplication);

            var quit = Result.Quit();
            Assert.Equal(0xD0000000u, quit.ErrorCode);
            Assert.True(quit.IsQuit() && quit.ExitApplication);
            Assert.False(quit.IsError() || quit.IsSuccess());
        }

        [Fact]
        public void ResultsArePooledPerCode()
        {
            // Asking again for the same code returns the same object, updated in place: the
            // message becomes "second" and IsUnexpectedError becomes true, so a later call
            // overwrites what earlier holders see.
            var first = Result.Error(0xE1000002u, "first", false);
            var second = Result.Error(0xE1000002u, "second");

            Assert.Same(first, second);
            Assert.Equal("second", first.ErrorMessage);
            Assert.True(first.IsUnexpectedError);
            Assert.NotSame(first, Result.Error(0xE1000003u, "other"));
        }

        [Fact]
        public void StartInfoChecksEnvAndChainsArguments()
        {
            var info = new StartInfo();
            Assert.False(info.IsValid());

            info.GetEnv = () => "live";
            Assert.True(info.IsValid());

            info.AddArgument("a");
            info.AddArgument("b");
            // Each argument is added with a leading space, which gives " a b".
            Assert.Equal(" a b", info.GetArguments());

            info.GetGameName = () => "game";
            info.GetExtra5 = () => "x5";
            var text = info.ToString();
            Assert.StartsWith("GameName = game\n", text);
            Assert.Contains("\nEnv = live\n", text);
            Assert.Contains("\nExtra5 = x5\n", text);
            Assert.EndsWith("\nArgument =  a b", text);
            // ToString gives one "Name = value" line per field, 25 lines in all, and Argument is
            // the last one. Its value keeps its leading space, so the expected text has two spaces
            // after "=".
            Assert.Equal(25, text.Split('\n').Length);
        }

        [Fact]
        public void ContextValidatesOnlyWithBothParts()
        {
            // Validate passes only when both ViewCtr and BehaviourCxt are set. Either part alone
            // fails.
            Assert.False(new Context().Validate());
            Assert.False(new Context { ViewCtr = new ViewController() }.Validate());
            Assert.False(new Context { BehaviourCxt = new BehaviourContext() }.Validate());
            Assert.True(new Context { ViewCtr = new ViewController(), BehaviourCxt = new BehaviourContext() }.Validate());
        }
    }
}
