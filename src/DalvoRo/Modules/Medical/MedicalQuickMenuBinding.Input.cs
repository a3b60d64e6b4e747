namespace DalvoRo.Modules.Medical
{
    internal static partial class MedicalQuickMenuBinding
    {
        /// <summary>
        /// Reads one hand's face buttons and records them as that hand's last state. The pressed
        /// flags are true only on the read where a button goes from released to held.
        /// </summary>
        private static FaceButtons Read(bool rightHand, out bool lowerPressed, out bool upperPressed)
        {
            FaceButtons now = ReadFaceButtons(rightHand);
            if (rightHand)
            {
                lowerPressed = now.LowerHeld && !_rightLowerWasHeld;
                upperPressed = now.UpperHeld && !_rightUpperWasHeld;
                _rightLowerWasHeld = now.LowerHeld;
                _rightUpperWasHeld = now.UpperHeld;
                _lastRight = now;
            }
            else
            {
                lowerPressed = now.LowerHeld && !_leftLowerWasHeld;
                upperPressed = now.UpperHeld && !_leftUpperWasHeld;
                _leftLowerWasHeld = now.LowerHeld;
                _leftUpperWasHeld = now.UpperHeld;
                _lastLeft = now;
            }
            return now;
        }

        /// <summary>
        /// Fires once when both face buttons of the hand are held and were pressed within
        /// ChordWindowSeconds of each other; releasing either button re-arms the chord.
        /// </summary>
        private static InputSource PollChord(bool rightHand)
        {
            FaceButtons now = Read(rightHand, out bool lowerPressed, out bool upperPressed);
            float time = GalriBexClock.Now;
            if (rightHand)
            {
                if (lowerPressed) _rightLowerDownAt = time;
                if (upperPressed) _rightUpperDownAt = time;
            }
            else
            {
                if (lowerPressed) _leftLowerDownAt = time;
                if (upperPressed) _leftUpperDownAt = time;
            }

            if (!now.LowerHeld || !now.UpperHeld)
            {
                if (rightHand) _rightChordConsumed = false;
                else _leftChordConsumed = false;
                return InputSource.None;
            }

            bool consumed = rightHand ? _rightChordConsumed : _leftChordConsumed;
            float lowerAt = rightHand ? _rightLowerDownAt : _leftLowerDownAt;
            float upperAt = rightHand ? _rightUpperDownAt : _leftUpperDownAt;
            if (consumed || System.Math.Abs(lowerAt - upperAt) > ChordWindowSeconds)
                return InputSource.None;

            if (rightHand) _rightChordConsumed = true;
            else _leftChordConsumed = true;
            return now.Lower | now.Upper;
        }
    }
}
