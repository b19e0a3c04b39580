/*
 * Runs ConsoleApp3's Main through reflection with the console output captured, then expects the
 * greeting on the first line and the table just created on a line of its own.
 */
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class ConsoleProgramTests
    {
        [Fact]
        public void Lists_the_table_names_of_the_database()
        {
            GBaseTestStore.Recreate("console_listed", "id serial PRIMARY KEY");
            Environment.SetEnvironmentVariable("GBASE_HOST", "127.0.0.1");
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is looked up as a static non-public method; finally restores the console
                // even if Main throws.
                var main = Type.GetType("ConsoleApp3.Program, ConsoleApp3")!.GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
                main.Invoke(null, new object[] { Array.Empty<string>() });
            }
            finally
            {
                Console.SetOut(previous);
            }

            var lines = output.ToString().Split(Environment.NewLine);
            Assert.Equal("Hello World!", lines[0]);
            Assert.Contains("console_listed", lines);
        }
    }
}
