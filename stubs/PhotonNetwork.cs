// Stand-in for the Photon network: only whether this client hosts the room.
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // True when alone; the host part sets it for a multiplayer room.
        public static bool IsMasterClient { get; set; } = true;
    }
}
