using Xunit;
namespace Telranor.Tests { public class Smoke { [Fact] public void Runs() { Assert.True(true); } } }
