/*
 * Checks the MSMQ jobs. MSMQInstalled returns 0, and QueueExists returns 1 before CreateQueue, 0
 * after it and 2 for an unreachable host. Creating the same queue again throws.
 */
using System;
using Xunit;

namespace QuariRo.AndromedaSetup.Tests
{
    [Collection("Helper")]
    public class QueueJobsTests
    {
        private readonly Helper helper = new Helper();

        [Fact]
        public void QueueJobsCreateAndFindPrivateQueues()
        {
            string name = "setup" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, helper.MSMQInstalled());
            Assert.Equal(1, helper.QueueExists(".", name));
            Assert.Equal(0, helper.CreateQueue(name));
            Assert.Equal(0, helper.QueueExists(".", name));
            Assert.Equal(2, helper.QueueExists("unreachable-host", name));
            Assert.ThrowsAny<InvalidOperationException>(() => helper.CreateQueue(name));
        }
    }
}
