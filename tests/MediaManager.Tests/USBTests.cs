/*
 * Checks USB.IsActionsDeviceByInstanceID against sample device instance ID strings.
 */
using USBObserver;
using Xunit;

namespace MediaManager.Tests
{
    public class USBTests
    {
        [Fact]
        public void OnlyTheActionsVendorIDMakesAnActionsDevice()
        {
            USB usb = new USB();

            Assert.True(usb.IsActionsDeviceByInstanceID(@"USB\VID_10D6&PID_1101\0123456789"));
            // The VID and PID fields are expected to match in lower case too.
            Assert.True(usb.IsActionsDeviceByInstanceID(@"USB\vid_10d6&pid_ff51\5&1A2B3C&0&2"));
            Assert.False(usb.IsActionsDeviceByInstanceID(@"USB\VID_046D&PID_C52B\5&2B3F&0&1"));
            // The digits must follow VID_ under a USB\ prefix: the same digits after VEN_ on a
            // USBSTOR ID, a bare VID_10D6 and null all give false.
            Assert.False(usb.IsActionsDeviceByInstanceID(@"USBSTOR\DISK&VEN_10D6&PROD_X\7&1"));
            Assert.False(usb.IsActionsDeviceByInstanceID("VID_10D6"));
            Assert.False(usb.IsActionsDeviceByInstanceID(null));
        }
    }
}
