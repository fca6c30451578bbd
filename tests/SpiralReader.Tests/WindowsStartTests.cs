/*
 * Tests of the Windows server's check on the equipment user agent and of the reading position kept
 * per licence.
 */
using System.Net.Http;
using SpiralReaderWindowsH;
using Xunit;

namespace SpiralReader.Tests
{
    [Collection("windows")]
    public class WindowsStartTests
    {
        readonly WindowsProgram program;

        public WindowsStartTests(WindowsProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void RequestWithoutEquipmentAgentGetsNothing()
        {
            // A plain HttpClient sends no equipment user agent, and the server answers it with an
            // empty body.
            var reply = new HttpClient().GetAsync(LocalData.baseLocalURL + "api/?a=getLastPage&licencia=X").Result;
            Assert.Equal("", reply.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ReadingPositionIsTheLastPageSavedForThatLicence()
        {
            Assert.Equal("{\"success\":true}", program.Api("savePageLocal&licencia=L-READ&page=7"));
            program.Api("savePageLocal&licencia=L-READ&page=9");
            // The later save wins, and a licence never saved starts at page 1.
            Assert.Equal("{\"success\":true,\"page\":9}", program.Api("getLastPage&licencia=L-READ"));
            Assert.Equal("{\"success\":true,\"page\":1}", program.Api("getLastPage&licencia=L-OTHER"));
        }
    }
}
