/*
 * POS terminal settings as an enable flag plus protocol and closing encashment time strings, with
 * a ToString that prints all three.
 */
namespace Terminal.Entities {
    public class PosSettings {
        public bool UsePosTerminal { get; set; }

        public string Protocol { get; set; }

        public string ClosingPosEncashmentTime { get; set; }

        public override string ToString() {
            return string.Format("[PosSettings: UsePosTerminal={0}, Protocol={1}, ClosingPosEncashmentTime={2}]", UsePosTerminal, Protocol, ClosingPosEncashmentTime);
        }
    }
}
