/*
 * Holds the name constants PetWindow draws on: sprite file names grouped by a character prefix,
 * speech-bubble line constants that share those prefixes, the body colours of the green pet for
 * each level, and the name under which MainWindow refers to the quantity babies. All are private
 * constants of the partial PetWindow class, so only PetWindow code can reach them. Because they
 * are const, their values are fixed when PetWindow is compiled.
 */
namespace MercadoPagoNotifyWPF
{
    public partial class PetWindow
    {
        // Sprite file names, without ".png", under each sprite folder.
        private const string CaishenFrontPose = "caishen_front_pose";
        private const string CaishenHandClap = "caishen_hand_clap";
        private const string CaishenHeartHandsDown = "caishen_heart_hands_down";
        private const string CaishenHeartHandsUp = "caishen_heart_hands_up";
        private const string CaishenLeftRun = "caishen_left_run";
        private const string CaishenPacket = "caishen_packet";
        private const string CaishenPointForward = "caishen_point_forward";
        private const string CaishenRightRun = "caishen_right_run";
        private const string CaishenStreamerLeft = "caishen_streamer_left";
        private const string CaishenStreamerRight = "caishen_streamer_right";
        private const string CaishenWaveRight = "caishen_wave_right";
        private const string JintongApplause = "jintong_applause";
        private const string JintongHeartHands = "jintong_heart_hands";
        private const string JintongIdCard = "jintong_id_card";
        private const string JintongPinkId = "jintong_pink_id";
        private const string JintongPointUp = "jintong_point_up";
        private const string JintongReviewCard = "jintong_review_card";
        private const string JintongWaveLeft = "jintong_wave_left";
        private const string JintongWaveRight = "jintong_wave_right";
        /// <summary>
        /// The Caishen, Jintong, Pet10 and Santa prefixes group sprites by character. The Sprite
        /// names below carry no character prefix.
        /// </summary>
        private const string Pet10Camera = "pet10_camera";
        private const string Pet10LookingLeft = "pet10_looking_left";
        private const string SantaCart = "santa_cart";
        private const string SantaGiftOpenBack = "santa_gift_open_back";
        private const string SantaGiftSpotlight = "santa_gift_spotlight";
        private const string SantaParcelDouble = "santa_parcel_double";
        private const string SantaPushCart = "santa_push_cart";
        /// <summary>
        /// These generic names, such as idle, run_step and frame0 to frame2, name files inside
        /// whichever sprite folder is in use.
        /// </summary>
        private const string SpriteCheer = "cheer";
        private const string SpriteFan = "fan";
        private const string SpriteFrame0 = "frame0";
        private const string SpriteFrame1 = "frame1";
        private const string SpriteFrame2 = "frame2";
        private const string SpriteIdle = "idle";
        private const string SpriteLookDown = "look_down";
        private const string SpriteLookLeft = "look_left";
        private const string SpriteOkay = "okay";
        private const string SpriteRedCap = "red_cap";
        private const string SpriteRunStep = "run_step";
        private const string SpriteSideRun = "side_run";

        // The pet's bubble texts are hidden in the source, like the DecodeText ones; none is restored here.
        private const string CaishenCountLine = "";
        private const string CaishenFaceLine = "";
        private const string CaishenHiFiveLine = "";
        private const string CaishenOkieLine = "";
        private const string CaishenPackLine = "";
        private const string CaishenPatLine = "";
        private const string CaishenPatrolLine = "";
        private const string CaishenPounceLine = "";
        private const string CaishenWaveLine = "";
        private const string GreenBlinkLine = "";
        private const string GreenHiLine = "";
        private const string GreenSpinLine = "";
        private const string JintongApplauseLine = "";
        private const string JintongBPIdLine = "";
        private const string JintongDashLine = "";
        private const string JintongFaceLine = "";
        private const string JintongInfoCard = "";
        private const string JintongInfoWaveLine = "";
        private const string JintongModemLine = "";
        private const string JintongReviewLine = "";
        private const string JintongRuntimeLog = "";
        private const string JintongSmallStep = "";
        private const string JintongWebhookLine = "";
        private const string Pet10BackHuntLine = "";
        private const string Pet10BlinkLine = "";
        private const string Pet10CheckLine = "";
        private const string Pet10CoinLine = "";
        private const string Pet10CountLine = "";
        private const string Pet10DribbleLine = "";
        private const string Pet10GoalLine = "";
        private const string Pet10GoalScoredLine = "";
        private const string Pet10HeartLine = "";
        private const string Pet10HiLine = "";
        private const string Pet10LevelUpFormat = "";
        private const string Pet10LookAroundLine = "";
        private const string Pet10LookBackLine = "";
        private const string Pet10NoRewardMessage = "";
        private const string Pet10OkayLine = "";
        private const string Pet10PerimeterBounceLine = "";
        private const string Pet10PointAtWatchLine = "";
        private const string Pet10ReadyLine = "";
        private const string Pet10RewardFormat = "";
        private const string Pet10SpinLine = "";
        private const string Pet10StatusLevelFormat = "";
        private const string PetGreetingLine = "";
        private const string QuantityBabyBasketLine = "";
        private const string QuantityBabyCheerLine = "";
        private const string QuantityBabyCheerText = "";
        private const string QuantityBabyCoinLine = "";
        private const string QuantityBabyCountLine = "";
        private const string QuantityBabyCupcakeLine = "";
        private const string QuantityBabyIdleLine = "";
        private const string QuantityBabyNoticeLine = "";
        private const string QuantityBabyPingLine = "";
        private const string QuantityBabyRestLine = "";
        private const string QuantityBabyScanLine = "";
        private const string QuantityBabyWaveLine = "";
        private const string SantaCapLine = "";
        private const string SantaCartLine = "";
        private const string SantaCheckLine = "";
        private const string SantaCountLine = "";
        private const string SantaDropLine = "";
        private const string SantaGiftLine = "";
        private const string SantaJingleLine = "";
        private const string SantaParcelLine = "";
        private const string SantaPushCartLine = "";
        private const string SantaSackLine = "";
        private const string SantaStrollLine = "";
        private const string SantaUnloadLine = "";
        private const string SantaWishList = "";

        // Body colours of the green vector pet by level.
        private const string Level1OuterColor = "#00B14F";
        private const string Level1InnerColor = "#7BE0A6";
        private const string Level6OuterColor = "#00A86B";
        private const string Level6InnerColor = "#8EEBB8";
        private const string Level10OuterColor = "#059669";
        private const string Level10InnerColor = "#A7F3D0";
        private const string Level15OuterColor = "#047857";
        private const string Level15InnerColor = "#B9F5D0";
        private const string Level20OuterColor = "#065F46";
        private const string Level20InnerColor = "#D1FAE5";

        // MainWindow names the quantity babies "Quantity"; NormalizeCharacter accepts that name.
        private const string QuantityBabyName = "Quantity";

        /// <summary>
        /// The text is hidden in the source and is not decoded: it is returned unchanged.
        /// </summary>
        private static string DecodeText(string text)
        {
            // The caller gets back the very string it passes in, so a line constant's value is
            // exactly the text that reaches the bubble code.
            return text;
        }
    }
}
