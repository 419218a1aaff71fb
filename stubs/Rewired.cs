// Stand-in for the Rewired input library: its players, each with a controller whose button the
// host can press for the next frame.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();

        public sealed class PlayerHelper
        {
            // Stand-in only: the players, which the host adds.
            public readonly List<Player> list = new List<Player>();

            public int playerCount { get { return list.Count; } }

            public Player GetPlayer(int playerId)
            {
                return list[playerId];
            }
        }
    }

    public class Player
    {
        private int _pressedFrame = -1;

        // Stand-in only: the host presses a controller button for the next frame.
        public void PressButton()
        {
            _pressedFrame = Time.frameCount + 1;
        }

        public bool GetAnyButtonDown()
        {
            return _pressedFrame == Time.frameCount;
        }
    }
}
