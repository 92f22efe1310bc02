using System.Text.Json;
using Elsewhere.Core.Daemon;
using Elsewhere.Core.Models;

namespace Elsewhere.Tests.Daemon;

public class DaemonWireFormatTests
{
    [Fact]
    public void Events_are_read_with_their_payload()
    {
        // A leading byte order mark must be tolerated.
        var ready = Assert.IsType<DaemonMessage.Event>(DaemonWireFormat.Parse("\uFEFF{\"event\":\"ready\",\"pid\":42}"));
        Assert.Equal(new DaemonEvent.Ready(42), ready.Value);

        var device = Assert.IsType<DaemonMessage.Event>(DaemonWireFormat.Parse(
            "{\"event\":\"device\",\"device\":{\"udid\":\"00008030-X\",\"name\":\"Ann's iPhone\",\"product_version\":\"17.5\",\"paired\":true,\"developer_mode\":false}}"));
        var info = Assert.IsType<DaemonEvent.Device>(device.Value).Info;
        // developer_mode false and a missing ddi_mounted must stay distinct: false versus null.
        Assert.Equal(("00008030-X", "Ann's iPhone", "17.5", true, (bool?)false, (bool?)null),
            (info.Udid, info.Name, info.ProductVersion, info.Paired, info.DeveloperMode, info.DdiMounted));

        // Unplugged: the device is null.
        var gone = Assert.IsType<DaemonMessage.Event>(DaemonWireFormat.Parse("{\"event\":\"device\",\"device\":null}"));
        Assert.Null(Assert.IsType<DaemonEvent.Device>(gone.Value).Info);
    }

    [Fact]
    public void Responses_carry_their_result_or_their_error()
    {
        var ok = Assert.IsType<DaemonMessage.Response>(DaemonWireFormat.Parse(
            "{\"id\":7,\"ok\":true,\"result\":{\"installed\":true,\"bundle_id\":\"com.elsewhere.ios.beta\",\"version\":\"1.2\",\"build\":\"34\"}}"));
        Assert.Equal((7L, true), (ok.Id, ok.Ok));
        Assert.Equal(new InstalledApp("com.elsewhere.ios.beta", "1.2", "34"), DaemonWireFormat.ParseAppInfo(ok.Result));

        var failed = Assert.IsType<DaemonMessage.Response>(DaemonWireFormat.Parse(
            "{\"id\":8,\"ok\":false,\"error\":{\"code\":\"developer_mode_off\",\"message\":\"Turn on Developer Mode.\"}}"));
        Assert.Equal((8L, false, DeviceErrorCode.DeveloperModeOff, "Turn on Developer Mode."),
            (failed.Id, failed.Ok, failed.ErrorCode, failed.ErrorMessage));

        // A new code from a newer backend, and an error without details, both read as Unknown.
        var newer = Assert.IsType<DaemonMessage.Response>(DaemonWireFormat.Parse("{\"id\":9,\"ok\":false,\"error\":{\"code\":\"brand_new\"}}"));
        Assert.Equal((DeviceErrorCode.Unknown, (string?)null), (newer.ErrorCode, newer.ErrorMessage));
        // With no id the Id is null, ok null reads as false, and no error reads as Unknown.
        var bare = Assert.IsType<DaemonMessage.Response>(DaemonWireFormat.Parse("{\"ok\":null}"));
        Assert.Equal(((long?)null, false, DeviceErrorCode.Unknown), (bare.Id, bare.Ok, bare.ErrorCode));
    }

    [Fact]
    public void Wire_codes_round_trip()
    {
        // Every enum member must survive ToWire then Parse, so each new member needs its own wire
        // name.
        foreach (var code in Enum.GetValues<DeviceErrorCode>())
            Assert.Equal(code, DeviceErrorCodes.Parse(code.ToWire()));
    }

    [Theory]
    [InlineData("   ", "empty")]
    [InlineData("[1,2]", "not an object")]
    [InlineData("{\"id\":1}", "neither an event nor a response")]
    [InlineData("{\"event\":\"spoof\"}", "spoof events are not used")]
    [InlineData("{\"event\":\"later\"}", "unknown event 'later'")]
    public void Unrecognised_lines_say_why(string line, string reason)
        => Assert.Equal(reason, Assert.IsType<DaemonMessage.Unrecognised>(DaemonWireFormat.Parse(line)).Reason);

    [Fact]
    public void Broken_json_is_unrecognised_not_thrown()
        => Assert.IsType<DaemonMessage.Unrecognised>(DaemonWireFormat.Parse("Traceback (most recent call last):"));

    [Fact]
    public void Requests_are_one_json_object_with_id_and_command_first()
    {
        var line = DaemonWireFormat.Request(3, "app_info", new Dictionary<string, object?> { ["bundle_id"] = "com.elsewhere.ios.beta" });
        // id comes first, then cmd, then the arguments in the order they were added.
        Assert.Equal("{\"id\":3,\"cmd\":\"app_info\",\"bundle_id\":\"com.elsewhere.ios.beta\"}", line);
        // One request per line, so the JSON must contain no newline.
        Assert.DoesNotContain('\n', line);
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(DaemonWireFormat.Request(4, "status")).RootElement.ValueKind);
    }
}
