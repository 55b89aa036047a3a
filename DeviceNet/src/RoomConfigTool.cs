/*
 * Starts the FSS ScreenAPI with a key, creates an instance, reads its room configuration into
 * RoomConfig and logs the screen height.
 */
using FSS;
using UnityEngine;

public class RoomConfigTool
{
    private readonly ScreenAPI ScreenAPI;

    public readonly RoomConfig RoomConfig;

    public RoomConfigTool()
    {
        ScreenAPI.Initialize("YOUR_SCREEN_API_KEY");
        ScreenAPI = new ScreenAPI();
        RoomConfig = ScreenAPI.GetRoomConfig();
        
        Debug.Log(RoomConfig.ScreenHeight_m);
    }
}
