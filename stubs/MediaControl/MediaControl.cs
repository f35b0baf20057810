namespace Windows.Media.Control { public class GlobalSystemMediaTransportControlsSessionManager {} }
namespace Windows.Storage.Streams { public class Dummy {} }
namespace Windows.Foundation { public class Dummy {} }
