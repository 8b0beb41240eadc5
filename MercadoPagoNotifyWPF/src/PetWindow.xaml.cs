using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MercadoPagoNotifyWPF
{
    public partial class PetWindow : Window
    {
        /// <summary>
        /// Chooses how a sprite moves: the run-frame cycle, the frame interval and the travel
        /// duration. Dribble comes from GetTravelStyle only for pet10 and from Pet10ForwardPounce,
        /// and only pet10 shows the ball for it.
        /// </summary>
        private enum PetBaseStyle
        {
            Run,
            Walk,
            Dribble
        }

        /// <summary>
        /// Canonical character keys; NormalizeCharacter maps any input to one of these, and "green"
        /// is the vector-drawn fallback that every failed sprite load drops back to.
        /// </summary>
        private const string GreenPetCharacter = "green";
        private const string Pet10Character = "pet10";
        private const string CaishenCharacter = "caishen";
        private const string JintongYunuCharacter = "jintongyunu";
        private const string SantaCharacter = "santa";
        private const string QuantityBabyCharacter = "quantity_baby";
        private const string QuantityBabyAssetFolder = @"I:\电子桌宠素材";
        /// <summary>
        /// Number of grid slots for quantity_baby windows; spawnIndex wraps modulo this value, so a
        /// 13th window (spawnIndex 12) lands in the same slot as the first, and the value also sets
        /// how many rows the top strip needs.
        /// </summary>
        private const int QuantityBabyFixedCount = 12;
        /// <summary>
        /// Default window and sprite-surface sizes, restored by ApplyPetRootSize every time a
        /// character is applied.
        /// </summary>
        private const double DefaultPetWindowWidth = 128;
        private const double DefaultPetWindowHeight = 116;
        private const double DefaultSpriteSurfaceWidth = 116;
        private const double DefaultSpriteSurfaceHeight = 96;
        /// <summary>
        /// Smaller sizes used only for quantity_baby windows after their frames load; ApplyProgress
        /// derives the level bar width from the matching status card width.
        /// </summary>
        private const double QuantityBabyWindowWidth = 92;
        private const double QuantityBabyWindowHeight = 78;
        private const double QuantityBabySpriteWidth = 82;
        private const double QuantityBabySpriteHeight = 62;
        /// <summary>
        /// Guards the static sheet cache below, which every PetWindow instance reads and writes.
        /// </summary>
        private static readonly object QuantityBabyCacheLock = new object();
        /// <summary>
        /// Frames cut from each sprite sheet, keyed by sheet path case-insensitively, so several
        /// windows showing the same sheet decode and slice it once. A failed load stores an empty
        /// list, which TryLoadQuantityBabySprites does not count as a hit, so it tries that path
        /// again next time.
        /// </summary>
        private static readonly Dictionary<string, List<BitmapSource>> cachedQuantityBabySheets =
            new Dictionary<string, List<BitmapSource>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Window this pet is placed around; positioning and roaming read its Left, Top, Width and
        /// Height.
        /// </summary>
        private readonly MainWindow host;
        /// <summary>
        /// Clamped to zero or more in the constructor; picks the quantity_baby sheet (modulo the
        /// sheet count) and grid slot (modulo QuantityBabyFixedCount).
        /// </summary>
        private readonly int spawnIndex;
        /// <summary>
        /// When set, overrides the folder search in GetQuantityBabySheetPath.
        /// </summary>
        private readonly string quantityBabySheetPath;
        /// <summary>
        /// Drives window travel; stopped at once for quantity_baby, which stays in its slot.
        /// </summary>
        private readonly DispatcherTimer moveTimer = new DispatcherTimer();
        private readonly DispatcherTimer actionTimer = new DispatcherTimer();
        /// <summary>
        /// Steps through the run-frame cycle while a sprite travels; it stops itself once
        /// pet10FrameEndsAt passes.
        /// </summary>
        private readonly DispatcherTimer pet10FrameTimer = new DispatcherTimer();
        private readonly Random random = new Random();
        /// <summary>
        /// Set first in OnClosed so that public calls and delayed callbacks that arrive after
        /// closing do nothing.
        /// </summary>
        private bool isClosed;
        /// <summary>
        /// Ever-increasing counter that GetTravelStyle takes modulo 2 or 3 to rotate travel styles;
        /// one counter serves every character.
        /// </summary>
        private int pet10TravelStep;
        /// <summary>
        /// Position in the pet10, caishen, jintongyunu and santa pose libraries; each tick uses its
        /// value modulo the library length and then increments it.
        /// </summary>
        private int pet10ActionStep;
        private int pet10FrameIndex;
        /// <summary>
        /// Bumped by BeginPetActionSerial; RunAfterPet10Pause compares its captured copy with this
        /// value and drops steps of any action that has since been replaced.
        /// </summary>
        private int pet10ActionSerial;
        private int currentLevel = 1;
        /// <summary>
        /// Level progress kept in the range 0 to 1 by ApplyProgress; it scales the level bar and is
        /// formatted into some bubble texts.
        /// </summary>
        private double currentProgress;
        private PetBaseStyle pet10FrameStyle;
        /// <summary>
        /// Per-window image sets for each sprite character, filled all at once or left empty by the
        /// TryLoad methods.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> pet10Sprites = new Dictionary<string, BitmapImage>();
        private readonly Dictionary<string, BitmapImage> caishenSprites = new Dictionary<string, BitmapImage>();
        private readonly Dictionary<string, BitmapImage> jintongYunuSprites = new Dictionary<string, BitmapImage>();
        private readonly Dictionary<string, BitmapImage> santaSprites = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Frames of the current quantity_baby sheet; after a load this is the same list object
        /// held in the static cache.
        /// </summary>
        private List<BitmapSource> quantityBabyFrames = new List<BitmapSource>();
        private BitmapSource quantityBabyFrame;
        /// <summary>
        /// One shared timer that returns a sprite to its idle pose; restarting it for a new action
        /// discards the older pending return.
        /// </summary>
        private readonly DispatcherTimer pet10PoseReturnTimer = new DispatcherTimer();
        private string currentCharacter = Pet10Character;
        /// <summary>
        /// +1 or -1; remembers which way the sprite faces so a character switch can restore it and
        /// so a move in the opposite direction plays a turn first.
        /// </summary>
        private double pet10FacingDirection = 1;
        /// <summary>
        /// Time after which the frame timer stops; MinValue means no run cycle is active.
        /// </summary>
        private DateTime pet10FrameEndsAt = DateTime.MinValue;

        /// <summary>
        /// Uses the pet10 character, spawn slot 0 and no explicit sheet path.
        /// </summary>
        public PetWindow(MainWindow host)
            : this(host, Pet10Character)
        {
        }

        public PetWindow(MainWindow host, string character)
            : this(host, character, 0)
        {
        }

        public PetWindow(MainWindow host, string character, int spawnIndex)
            : this(host, character, spawnIndex, null)
        {
        }

        /// <summary>
        /// InitializeComponent must run first because ApplyCharacter sizes and fills named XAML
        /// elements. Positioning and timers wait for Loaded, because EnsureTopmost needs a window
        /// handle and PositionNearHost reads the final size.
        /// </summary>
        public PetWindow(MainWindow host, string character, int spawnIndex, string quantityBabySheetPath)
        {
            InitializeComponent();
            this.host = host;
            // A negative index becomes 0, so the modulo operations on spawnIndex never yield a
            // negative list or grid index.
            this.spawnIndex = Math.Max(0, spawnIndex);
            this.quantityBabySheetPath = quantityBabySheetPath;
            // These two timer handlers are attached once here; the move and action handlers are
            // attached in PetWindow_Loaded.
            pet10PoseReturnTimer.Tick += PetPoseReturnTimer_Tick;
            pet10FrameTimer.Tick += Pet10FrameTimer_Tick;
            // IsLoaded is still false at this point, so ApplyCharacter does not start roaming;
            // PetWindow_Loaded does that.
            ApplyCharacter(character);
            Loaded += PetWindow_Loaded;
        }

        /// <summary>
        /// Win32 call used by EnsureTopmost to raise the window in z-order without moving, resizing
        /// or activating it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// HWND_TOPMOST and the SWP_NOSIZE, SWP_NOMOVE, SWP_NOACTIVATE and SWP_SHOWWINDOW flags for
        /// SetWindowPos.
        /// </summary>
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        /// <summary>
        /// Runs once the window has a handle: raises it, places it next to the host or in its grid
        /// slot, attaches the timer handlers, starts the timers, then plays the character's opening
        /// action.
        /// </summary>
        private void PetWindow_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureTopmost();
            PositionNearHost();
            moveTimer.Tick += MoveTimer_Tick;
            actionTimer.Tick += ActionTimer_Tick;
            // A quantity_baby window keeps its fixed grid slot, so only the other characters get a
            // roaming timer.
            if (!IsQuantityBaby)
            {
                ScheduleNextMove();
            }
            else
            {
                moveTimer.Stop();
            }
            // Every character, including the vector fallback, gets the action timer.
            ScheduleNextAction();

            // 十宝加载后给它一个轻快的出场步。
            if (IsPet10)
            {
                // The opening action is entry 0 of each pose library, so the step is set to 1 and
                // the first timer tick plays the next entry instead of repeating it.
                pet10ActionStep = 1;
                Pet10LookStroll();
            }
            else if (IsCaishen)
            {
                pet10ActionStep = 1;
                CaishenSidePatrol();
            }
            else if (IsJintongYunu)
            {
                pet10ActionStep = 1;
                JintongYunuRhythmAction();
            }
            else if (IsSanta)
            {
                pet10ActionStep = 1;
                SantaGiftAction();
            }
            else if (IsQuantityBaby)
            {
                // The quantity_baby library picks at random, so the step value set here has no
                // effect on its first tick.
                pet10ActionStep = 1;
                QuantityBabyAction();
            }
            else
            {
                PetMicroAction();
            }
        }

        /// <summary>
        /// Can be called again later to switch characters. It resets timers and transforms,
        /// restores the default size, then tries the sprite branches in order. If a character's
        /// images fail to load, currentCharacter becomes green, every later Is* check is false, and
        /// control falls through to the vector setup at the end. For example, "santa" with missing
        /// images skips the pet10, caishen and jintongyunu branches, fails in the santa branch and
        /// ends with the vector body.
        /// </summary>
        public void ApplyCharacter(string character)
        {
            currentCharacter = NormalizeCharacter(character);
            pet10PoseReturnTimer.Stop();
            // Clears rotate, offset and scale left over from the previous character's action.
            ClearSpriteActionMotion();
            // Resets to the default size first, so switching away from quantity_baby restores the
            // normal window; the quantity_baby branch shrinks it again only after its frames load.
            ApplyPetRootSize();
            // A window that was a quantity baby never started roaming, so it starts now.
            if (!IsQuantityBaby && IsLoaded && !moveTimer.IsEnabled)
            {
                ScheduleNextMove();
            }

            if (IsPet10)
            {
                if (!TryLoadPet10Sprites())
                {
                    // Falls through; the remaining checks fail and the vector body is shown.
                    currentCharacter = GreenPetCharacter;
                }
                else
                {
                    VectorPetCanvas.Visibility = Visibility.Collapsed;
                    SpritePetSurface.Visibility = Visibility.Visible;
                    // Each sprite character gives the level bar its own colour.
                    ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#F2C64B");
                    TitleText.Text = GetPet10TitleByLevel(currentLevel);
                    // Puts back the stored facing, because every sprite character shares the same
                    // image and facing transform.
                    SpriteFacing.ScaleX = pet10FacingDirection;
                    ApplySpriteGoalFacing();
                    // pet10 uses Pet10Camera as its idle pose, matching GetIdlePose.
                    SetPet10Sprite(Pet10Camera);

                    return;
                }
            }

            if (IsCaishen)
            {
                if (!TryLoadCaishenSprites())
                {
                    currentCharacter = GreenPetCharacter;
                }
                else
                {
                    VectorPetCanvas.Visibility = Visibility.Collapsed;
                    SpritePetSurface.Visibility = Visibility.Visible;
                    ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#D8332E");
                    TitleText.Text = GetCaishenTitleByLevel(currentLevel);
                    SpriteFacing.ScaleX = pet10FacingDirection;
                    ApplySpriteGoalFacing();
                    SetCaishenSprite(SpriteIdle);

                    return;
                }
            }

            if (IsJintongYunu)
            {
                if (!TryLoadJintongYunuSprites())
                {
                    currentCharacter = GreenPetCharacter;
                }
                else
                {
                    VectorPetCanvas.Visibility = Visibility.Collapsed;
                    SpritePetSurface.Visibility = Visibility.Visible;
                    ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#E21B1F");
                    TitleText.Text = GetJintongYunuTitleByLevel(currentLevel);
                    SpriteFacing.ScaleX = pet10FacingDirection;
                    ApplySpriteGoalFacing();
                    SetJintongYunuSprite(SpriteIdle);

                    return;
                }
            }

            if (IsSanta)
            {
                if (!TryLoadSantaSprites())
                {
                    currentCharacter = GreenPetCharacter;
                }
                else
                {
                    VectorPetCanvas.Visibility = Visibility.Collapsed;
                    SpritePetSurface.Visibility = Visibility.Visible;
                    ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#2F9D6C");
                    TitleText.Text = GetSantaTitleByLevel(currentLevel);
                    SpriteFacing.ScaleX = pet10FacingDirection;
                    ApplySpriteGoalFacing();
                    SetSantaSprite(SpriteIdle);

                    return;
                }
            }

            if (IsQuantityBaby)
            {
                if (!TryLoadQuantityBabySprites())
                {
                    currentCharacter = GreenPetCharacter;
                }
                else
                {
                    // Shrinks the window only once the sheet has actually loaded, so a failed
                    // sheet keeps the default-size vector body.
                    ApplyQuantityBabyWindowSize();
                    VectorPetCanvas.Visibility = Visibility.Collapsed;
                    SpritePetSurface.Visibility = Visibility.Visible;
                    ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#1F9B8F");
                    TitleText.Text = GetQuantityBabyTitleByLevel(currentLevel);
                    SpriteFacing.ScaleX = pet10FacingDirection;
                    ApplySpriteGoalFacing();
                    // quantity_baby has no named poses; it shows a random frame from the sheet.
                    ApplyQuantityBabySprite();

                    return;
                }
            }

            // Vector fallback: hides the sprite surface, shows the drawn body and colours it by
            // the current level.
            SpritePetSurface.Visibility = Visibility.Collapsed;
            VectorPetCanvas.Visibility = Visibility.Visible;
            ExpBar.Background = (Brush)new BrushConverter().ConvertFromString("#00B14F");
            TitleText.Text = GetTitleByLevel(currentLevel);
            ApplyLevelBody(currentLevel);
        }

        /// <summary>
        /// Restores the default window, sprite and status-card sizes, plus the sprite surface
        /// margin.
        /// </summary>
        private void ApplyPetRootSize()
        {
            Width = DefaultPetWindowWidth;
            Height = DefaultPetWindowHeight;
            SpritePetSurface.Width = DefaultSpriteSurfaceWidth;
            SpritePetSurface.Height = DefaultSpriteSurfaceHeight;
            SpritePetSurface.Margin = new Thickness(6, 17, 6, 0);
            SpritePetImage.Width = DefaultSpriteSurfaceWidth;
            SpritePetImage.Height = DefaultSpriteSurfaceHeight;
            SpriteGlow.Width = 88;
            SpriteGlow.Height = 78;
            PetStatusCard.Width = 112;
        }

        /// <summary>
        /// Compact sizes for the quantity_baby grid; the status card width (86) also sets its level
        /// bar width in ApplyProgress (86 - 14 = 72).
        /// </summary>
        private void ApplyQuantityBabyWindowSize()
        {
            Width = QuantityBabyWindowWidth;
            Height = QuantityBabyWindowHeight;
            SpritePetSurface.Width = QuantityBabySpriteWidth;
            SpritePetSurface.Height = QuantityBabySpriteHeight;
            SpritePetSurface.Margin = new Thickness(5, 12, 5, 0);
            SpritePetImage.Width = QuantityBabySpriteWidth;
            SpritePetImage.Height = QuantityBabySpriteHeight;
            SpriteGlow.Width = 58;
            SpriteGlow.Height = 46;
            PetStatusCard.Width = 86;
        }

        /// <summary>
        /// Called by the host when it moves. quantity_baby windows re-snap to their grid slot,
        /// which depends only on the work area and spawnIndex, not on where the host is. Other
        /// characters roam, but only about 45% of the time, so the pets do not all jump at every
        /// move event.
        /// </summary>
        public void HostMoved()
        {
            if (isClosed)
            {
                return;
            }
            EnsureTopmost();

            if (IsQuantityBaby)
            {
                PositionNearHost();
                return;
            }

            if (random.NextDouble() < 0.45)
            {
                // Uses the Run style; for sprite characters this still goes through MoveTo's
                // turn-around and frame animation.
                MoveRoaming();
            }
        }

        /// <summary>
        /// With no amount and no level-up this takes the no-reward path in the overload below.
        /// </summary>
        public void Celebrate()
        {
            Celebrate(0, false, currentLevel);
        }

        /// <summary>
        /// Picks one reaction per character by priority: a level-up beats a positive amount, which
        /// beats nothing. Afterwards it sets the bubble text and fades it in. A zero or negative
        /// amount counts as no reward.
        /// </summary>
        public void Celebrate(double amount, bool leveledUp, int level)
        {
            if (isClosed)
            {
                return;
            }
            EnsureTopmost();

            if (IsPet10)
            {
                if (leveledUp)
                {
                    Pet10HeartLift();
                }
                else if (amount > 0)
                {
                    Pet10PointJump();
                }
                else
                {
                    Pet10PointPose();
                }
                FlashGlow();
            }
            else if (IsCaishen)
            {
                if (leveledUp)
                {
                    CaishenRedFeverDance();
                }
                else if (amount > 0)
                {
                    CaishenHundredPack();
                }
                else
                {
                    CaishenHiFivePose();
                }
                FlashGlow();
            }
            else if (IsJintongYunu)
            {
                if (leveledUp)
                {
                    JintongYunuWorkflowFlash();
                }
                else if (amount > 0)
                {
                    JintongYunuWebhookChime();
                }
                else
                {
                    JintongYunuJsonSpark();
                }
                FlashGlow();
            }
            else if (IsSanta)
            {
                if (leveledUp)
                {
                    SantaToyStack();
                }
                else if (amount > 0)
                {
                    SantaParcelDrop();
                }
                else
                {
                    SantaSackPose();
                }
                FlashGlow();
            }
            else if (IsQuantityBaby)
            {
                if (leveledUp)
                {
                    QuantityBabyVictoryLine();
                }
                else if (amount > 0)
                {
                    QuantityBabyCoinParade();
                }
                else
                {
                    QuantityBabyQuietNotice();
                }
                FlashGlow();
            }
            else
            {
                // The vector pet plays all three effects together: arm wave, window hop and glow.
                PetCelebrateAction();
                BounceHop();
                FlashGlow();
            }

            // The text is set after the character's action, which may show a line of its own, so
            // the reward or level-up is what the bubble keeps.
            if (leveledUp)
            {
                BubbleText.Text = string.Format(Pet10LevelUpFormat, level);
            }
            else if (amount > 0)
            {
                // CalculateCoins turns the amount into 1 to 20 coins; for example 4500 gives 4.
                BubbleText.Text = string.Format(Pet10RewardFormat, CalculateCoins(amount));
            }
            else
            {
                BubbleText.Text = Pet10NoRewardMessage;
            }

            // With no argument, ShowBubble keeps the text set just above and only replays the
            // fade.
            ShowBubble();
        }

        /// <summary>
        /// Clamps the level to at least 1 and the progress to 0..1 before using them. For example
        /// progress 0.5 gives a 49 px bar on the default card (98 * 0.5), and 36 px on a
        /// quantity_baby card ((86 - 14) * 0.5).
        /// </summary>
        public void ApplyProgress(int level, double progress, double totalAmount, int onlineMinutes)
        {
            if (isClosed)
            {
                return;
            }

            currentLevel = Math.Max(1, level);
            currentProgress = Math.Max(0, Math.Min(1, progress));
            LevelText.Text = string.Format(Pet10StatusLevelFormat, currentLevel);
            TitleText.Text = GetCurrentTitleByLevel(currentLevel);
            double statusBarWidth = IsQuantityBaby
                ? Math.Max(0, PetStatusCard.Width - 14)
                : 98;
            ExpBar.Width = statusBarWidth * currentProgress;
            // Only the vector body changes colour with the level; sprite characters keep their
            // images.
            if (!IsSpritePet)
            {
                ApplyLevelBody(currentLevel);
            }
        }

        // 客户活动只给轻量反馈，不主动发消息。
        public void OnCustomerActivity()
        {
            if (isClosed)
            {
                return;
            }

            // Each character has its own pool of short lines; every pool is non-empty, so the
            // random index below is always valid.
            string[] lines;
            if (IsPet10)
            {
                lines = new[]
                {
                    Pet10CoinLine,
                    Pet10SpinLine,
                    Pet10DribbleLine,
                    Pet10GoalLine,
                    Pet10BlinkLine,
                    Pet10ReadyLine,
                    Pet10CheckLine,
                    Pet10HiLine
                };
            }
            else if (IsCaishen)
            {
                lines = new[]
                {
                    CaishenFaceLine,
                    CaishenPatLine,
                    CaishenPackLine,
                    CaishenCountLine,
                    CaishenHiFiveLine,
                    CaishenOkieLine,
                    CaishenWaveLine
                };
            }
            else if (IsJintongYunu)
            {
                lines = new[]
                {
                    JintongFaceLine,
                    JintongApplauseLine,
                    JintongReviewLine,
                    JintongWebhookLine,
                    JintongModemLine,
                    JintongInfoCard,
                    JintongRuntimeLog,
                    JintongSmallStep
                };
            }
            else if (IsSanta)
            {
                lines = new[]
                {
                    SantaCapLine,
                    SantaCountLine,
                    SantaCheckLine,
                    SantaPushCartLine,
                    SantaParcelLine,
                    SantaSackLine,
                    SantaJingleLine,
                    SantaWishList
                };
            }
            else if (IsQuantityBaby)
            {
                lines = new[]
                {
                    QuantityBabyCountLine,
                    QuantityBabyScanLine,
                    QuantityBabyPingLine,
                    QuantityBabyWaveLine,
                    QuantityBabyBasketLine,
                    QuantityBabyCupcakeLine,
                    QuantityBabyCheerLine,
                    QuantityBabyRestLine
                };
            }
            else
            {
                lines = new[]
                {
                    Pet10CountLine,
                    Pet10HeartLine,
                    Pet10OkayLine,
                    GreenSpinLine,
                    GreenBlinkLine,
                    QuantityBabyBasketLine,
                    GreenHiLine
                };
            }
            EnsureTopmost();
            // Random.Next(n) returns 0..n-1, so any entry of the pool can be picked.
            ShowBubble(lines[random.Next(lines.Length)]);

            // Runs one step of the character's pose library. This advances pet10ActionStep, so the
            // regular action timer continues from the following entry.
            if (IsPet10)
            {
                Pet10ActionTimerTick();
                return;
            }

            if (IsCaishen)
            {
                CaishenPoseLibraryTick();
                return;
            }

            if (IsJintongYunu)
            {
                JintongYunuPoseLibraryTick();
                return;
            }

            if (IsSanta)
            {
                SantaPoseLibraryTick();
                return;
            }

            if (IsQuantityBaby)
            {
                QuantityBabyPoseLibraryTick();
                return;
            }

            // The vector pet picks one of three effects with equal odds.
            var roll = random.Next(3);
            if (roll == 0)
            {
                PetCelebrateAction();
            }
            else if (roll == 1)
            {
                BounceHop();
            }
            else
            {
                FlashGlow();
            }
        }

        /// <summary>
        /// Shows an update notice: a fixed text when the version is blank or whitespace, otherwise
        /// a prefix followed by the version.
        /// </summary>
        public void OnUpdateAvailable(string version)
        {
            if (isClosed)
            {
                return;
            }
            EnsureTopmost();
            string displayVersion = string.IsNullOrWhiteSpace(version) ? DecodeText("VYmwEoK3rAsjaImbdIndCpCdhQ==") : DecodeText("YYmwEoK3rAs+fWyYc5YJiqKOhp2XiXPb") + version;
            ShowBubble(displayVersion);
            PetCelebrateAction();
            FlashGlow();
        }

        /// <summary>
        /// Same as OnUpdateAvailable but for a PosterUpdateInfo. A null info counts as blank, so
        /// info.AppVersion is read only after a non-blank value has been found.
        /// </summary>
        public void OnPosterUpdateAvailable(PosterUpdateInfo info)
        {
            if (isClosed)
            {
                return;
            }
            EnsureTopmost();
            string displayVersion = string.IsNullOrWhiteSpace(info?.AppVersion) ? DecodeText("VYmwEoK3rAtKl4CBtIKVi2eht5WWlWicarSE") : DecodeText("YYmwEoK3rAt6nZ+FZIGZfFqRhKGurnKa") + info.AppVersion;
            ShowBubble(displayVersion);
            PetCelebrateAction();
            BounceHop();
            FlashGlow();
        }

        // 陪伴台文本只由 MainWindow 发出，这里只负责让立绘做一次轻响应。
        public void TalkToCompanion(string text)
        {
            if (isClosed)
            {
                return;
            }
            EnsureTopmost();
            // ShowBubble ignores null or empty text and keeps the previous bubble text.
            ShowBubble(text);
            // quantity_baby shows a new random frame, other sprites go straight to idle, and the
            // vector pet waves.
            if (IsQuantityBaby)
            {
                ApplyQuantityBabySprite();
            }
            else if (IsSpritePet)
            {
                SetSpritePose(GetIdlePose());
            }
            else
            {
                PetCelebrateAction();
            }
            FlashGlow();
        }

        /// <summary>
        /// isClosed is set before the timers stop, so that any RunAfterPet10Pause timers still
        /// pending, which this method does not stop, see it and skip their action.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            isClosed = true;
            moveTimer.Stop();
            actionTimer.Stop();
            pet10PoseReturnTimer.Stop();
            pet10FrameTimer.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// quantity_baby goes to its grid slot. Others sit to the right of the host and 38 px above
        /// it: a 400 px wide host and a 128 px pet give Left = host.Left + max(18, 400 - 128 + 24)
        /// = host.Left + 296. Either way EnsureOnScreen then pulls the window inside the allowed
        /// bounds.
        /// </summary>
        private void PositionNearHost()
        {
            if (IsQuantityBaby)
            {
                var origin = GetFixedQuantityBabyOrigin();
                Left = origin.X;
                Top = origin.Y;
            }
            else
            {
                Left = host.Left + Math.Max(18, host.Width - Width + 24);
                Top = host.Top - 38;
            }
            EnsureOnScreen();
            ShowBubble(IsQuantityBaby
                ? QuantityBabyName
                : PetGreetingLine);
        }

        /// <summary>
        /// Each tick picks a travel style, moves along the host's edges about 62% of the time or
        /// near its centre otherwise, then schedules the next tick 2.6 to 5.2 s later.
        /// </summary>
        private void MoveTimer_Tick(object sender, EventArgs e)
        {
            if (IsQuantityBaby)
            {
                // Stops roaming if the window has been switched to quantity_baby since the timer
                // started.
                moveTimer.Stop();
                return;
            }

            // Vector pets always use Run; the style only changes their duration through MoveTo,
            // which gives them 1550 ms anyway.
            PetBaseStyle style = IsSpritePet ? GetTravelStyle() : PetBaseStyle.Run;
            if (random.NextDouble() < 0.62)
            {
                MoveRoaming(style);
            }
            else
            {
                MoveNear(style);
            }

            ScheduleNextMove();
        }

        private void MoveRoaming()
        {
            MoveRoaming(PetBaseStyle.Run);
        }

        /// <summary>
        /// Picks a target near the host's edges. x ranges from host.Left - 34 up to host.Left +
        /// host.Width - 35; the Math.Max(-33, ...) keeps the upper bound above the lower one, so
        /// Random.Next does not throw for a narrow host (a 0 px wide host gives only -34). y is
        /// above the top edge, along the bottom edge or anywhere in between, with equal odds.
        /// MoveTo clamps the result to the screen.
        /// </summary>
        private void MoveRoaming(PetBaseStyle style)
        {
            if (IsQuantityBaby)
            {
                return;
            }

            double x = host.Left + random.Next(-34, Math.Max(-33, (int)host.Width - 34));
            double y;
            int area = random.Next(3);
            if (area == 0)
            {
                y = host.Top - 40;
            }
            else if (area == 1)
            {
                y = host.Top + host.Height - 48;
            }
            else
            {
                // Same guard as for x, for a host shorter than 44 px.
                y = host.Top + random.Next(-8, Math.Max(-7, (int)host.Height - 44));
            }

            MoveTo(x, y, style);
        }

        // 贴近主窗口走，适合十宝绕桌跑。
        private void MoveNear(PetBaseStyle style)
        {
            // Picks a target up to 220 px across and 150 px up or down from the host's centre,
            // clamped inside the work area with a 6 px margin and room for the window's own size.
            var bounds = GetScreenBounds();
            if (IsQuantityBaby)
            {
                return;
            }

            double targetX;
            double targetY;
            double hostCenterX = host.Left + host.Width / 2;
            double hostCenterY = host.Top + host.Height / 2;
            targetX = hostCenterX + random.Next(-220, 221);
            targetY = hostCenterY + random.Next(-150, 151);

            targetX = Math.Max(bounds.Left + 6, Math.Min(bounds.Right - Width - 6, targetX));
            targetY = Math.Max(bounds.Top + 6, Math.Min(bounds.Bottom - Height - 6, targetY));
            MoveTo(targetX, targetY, style);
        }

        /// <summary>
        /// Clamps the target, chooses direction +1 when the target x is at or right of the current
        /// Left and -1 otherwise, then either hands off to the sprite path or flips and animates
        /// the vector body. The Left and Top animations hold their end value, so the next move
        /// starts from where this one stopped.
        /// </summary>
        private void MoveTo(double x, double y, PetBaseStyle style)
        {
            if (IsQuantityBaby)
            {
                return;
            }

            EnsureTopmost();

            var clampedTarget = ClampPosition(x, y);
            x = clampedTarget.X;
            y = clampedTarget.Y;
            double direction = x >= Left ? 1 : -1;
            // The vector pet always takes 1550 ms; sprites take a per-character, per-style time
            // from GetTravelDurationMs.
            int durationMs = IsSpritePet ? GetTravelDurationMs(style) : 1550;
            if (IsSpritePet)
            {
                MoveSpriteTo(x, y, direction, style, durationMs);
                return;
            }

            FaceDirection.ScaleX = direction;
            // Vector pets bob 7 px four times while they slide.
            PetBounceAction();
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
            BeginAnimation(LeftProperty, new DoubleAnimation(Left, x, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            });
            BeginAnimation(TopProperty, new DoubleAnimation(Top, y, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            });
        }

        /// <summary>
        /// If the sprite has to turn around, the turn plays first and the actual move starts 380 ms
        /// later. It uses the serial the turn created, so if another action begins during the turn,
        /// the pending move is dropped.
        /// </summary>
        private void MoveSpriteTo(double x, double y, double direction, PetBaseStyle style, int durationMs)
        {
            FaceDirection.ScaleX = direction;
            int lookReturnDelayMs = PlayPet10LookAroundBeforeTravel(direction);
            if (lookReturnDelayMs > 0)
            {
                // Read after PlayPet10LookAroundBeforeTravel has bumped the serial, so it belongs
                // to the turn-around action.
                int serial = pet10ActionSerial;
                RunAfterPet10Pause(serial, lookReturnDelayMs, () =>
                {
                    MoveSpriteToNow(x, y, direction, style, durationMs);
                });
                return;
            }

            MoveSpriteToNow(x, y, direction, style, durationMs);
        }

        /// <summary>
        /// Sets the facing, starts the frame cycle and slides the window. caishen, jintongyunu,
        /// santa and quantity_baby use the generic frame cycle without a ball; the remaining sprite
        /// character, pet10, steps in place and may dribble. Both paths call BeginPetActionSerial,
        /// which cancels any older delayed pose steps.
        /// </summary>
        private void MoveSpriteToNow(double x, double y, double direction, PetBaseStyle style, int durationMs)
        {
            SpriteFacing.ScaleX = direction;
            pet10FacingDirection = direction;
            ApplySpriteGoalFacing();
            if (IsCaishen || IsJintongYunu || IsSanta || IsQuantityBaby)
            {
                PlaySpriteMotionForDuration(style, durationMs);
            }
            else
            {
                PlayPet10StepInPlace(style, durationMs);
            }

            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
            BeginAnimation(LeftProperty, new DoubleAnimation(Left, x, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            });
            BeginAnimation(TopProperty, new DoubleAnimation(Top, y, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = easing
            });
        }

        /// <summary>
        /// Returns 0 when the sprite already faces the travel direction. Otherwise: travel pose at
        /// 0 ms, SpriteFrame2 at 120 ms, flip and travel pose again at 250 ms, and it returns 380,
        /// so the move starts 130 ms after the flip.
        /// </summary>
        private int PlayPet10LookAroundBeforeTravel(double direction)
        {
            if (Math.Sign(direction) == Math.Sign(pet10FacingDirection))
            {
                return 0;
            }

            int serial = BeginPetActionSerial();
            SetSpritePose(GetTravelPose());
            RunAfterPet10Pause(serial, 120, () => SetSpritePose(SpriteFrame2));
            RunAfterPet10Pause(serial, 250, () =>
            {
                SpriteFacing.ScaleX = direction;
                pet10FacingDirection = direction;
                ApplySpriteGoalFacing();
                SetSpritePose(GetTravelPose());
            });
            return 380;
        }

        /// <summary>
        /// Each repeat goes up 7 px and back in 230 ms each way; four repeats with AutoReverse run
        /// 4 * 460 = 1840 ms.
        /// </summary>
        private void PetBounceAction()
        {
            var bob = new DoubleAnimation(0, -7, TimeSpan.FromMilliseconds(230))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(4),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            PetBob.BeginAnimation(TranslateTransform.YProperty, bob);
        }

        /// <summary>
        /// Rotates styles with the shared counter: caishen alternates Walk and Run; jintongyunu
        /// goes Walk, Run, Walk; santa and quantity_baby go Walk, Walk, Run; pet10 goes Walk,
        /// Dribble, Run. The post-increment means the first call uses step 0.
        /// </summary>
        private PetBaseStyle GetTravelStyle()
        {
            if (IsCaishen)
            {
                int step = pet10TravelStep++ % 2;
                return step == 0 ? PetBaseStyle.Walk : PetBaseStyle.Run;
            }

            if (IsJintongYunu)
            {
                int step = pet10TravelStep++ % 3;
                return step == 1 ? PetBaseStyle.Run : PetBaseStyle.Walk;
            }

            if (IsSanta)
            {
                int step = pet10TravelStep++ % 3;
                return step == 2 ? PetBaseStyle.Run : PetBaseStyle.Walk;
            }

            if (IsQuantityBaby)
            {
                int step = pet10TravelStep++ % 3;
                return step == 2 ? PetBaseStyle.Run : PetBaseStyle.Walk;
            }

            int travelStep = pet10TravelStep++ % 3;
            if (travelStep == 0)
            {
                return PetBaseStyle.Walk;
            }

            return travelStep == 1 ? PetBaseStyle.Dribble : PetBaseStyle.Run;
        }

        /// <summary>
        /// caishen has no branch of its own and takes the default times: Walk 2300 ms, Run 1550 ms.
        /// pet10's Dribble takes 2100 ms.
        /// </summary>
        private int GetTravelDurationMs(PetBaseStyle style)
        {
            if (IsJintongYunu)
            {
                return style == PetBaseStyle.Walk ? 2450 : 1750;
            }

            if (IsSanta)
            {
                return style == PetBaseStyle.Walk ? 2250 : 1650;
            }

            if (IsQuantityBaby)
            {
                return style == PetBaseStyle.Walk ? 2600 : 1850;
            }

            if (style == PetBaseStyle.Walk)
            {
                return 2300;
            }

            return style == PetBaseStyle.Dribble ? 2100 : 1550;
        }

        /// <summary>
        /// The window slides while the frames cycle in place. Dribble puts the ball out and
        /// animates it for the whole move; the other styles hide it. Idle returns 220 ms after the
        /// move ends, so the last frame does not snap back mid-slide.
        /// </summary>
        private void PlayPet10StepInPlace(PetBaseStyle style, int durationMs)
        {
            BeginPetActionSerial();
            PlayPet10RunFrames(style, durationMs);
            if (style == PetBaseStyle.Dribble)
            {
                ShowSpriteBall(28, 1);
                PlayDribbleBall(24, 36, durationMs);
            }
            else
            {
                StopBallFlight();
            }
            PoseReturnToIdleAfter(durationMs + 220);
        }

        /// <summary>
        /// Generic travel for the non-pet10 sprites: cancels older actions, hides the ball and
        /// goal, cycles frames, and returns to idle 220 ms after the move.
        /// </summary>
        private void PlaySpriteMotionForDuration(PetBaseStyle style, int durationMs)
        {
            BeginPetActionSerial();
            StopBallFlight();
            HideSpriteGoal();
            PlayPet10RunFrames(style, durationMs);
            PoseReturnToIdleAfter(durationMs + 220);
        }

        /// <summary>
        /// Resets the cycle and shows frame 0 right away, so the pose changes at the moment the
        /// move starts rather than one interval later. The end time is set here so that
        /// Pet10FrameTimer_Tick can stop the timer itself.
        /// </summary>
        private void PlayPet10RunFrames(PetBaseStyle style, int durationMs)
        {
            pet10FrameTimer.Stop();
            pet10FrameStyle = style;
            pet10FrameIndex = 0;
            pet10FrameEndsAt = DateTime.Now.AddMilliseconds(durationMs);
            ApplyPet10RunFrame();
            pet10FrameTimer.Interval = TimeSpan.FromMilliseconds(GetPet10FrameInterval(style));
            pet10FrameTimer.Start();
        }

        private void Pet10FrameTimer_Tick(object sender, EventArgs e)
        {
            // Stops when the window has closed, has switched to the vector pet, or has passed the
            // end time set for this move.
            if (isClosed || !IsSpritePet || DateTime.Now >= pet10FrameEndsAt)
            {
                pet10FrameTimer.Stop();
                return;
            }

            pet10FrameIndex++;
            ApplyPet10RunFrame();
        }

        /// <summary>
        /// Picks the pose for the current frame index from a four-entry cycle; index 5 gives 5 % 4
        /// = 1, the second entry. caishen runs its walk cycle in the opposite left/right order for
        /// Run; pet10's Run and Dribble cycles are the same. quantity_baby has no cycle and shows a
        /// new random sheet frame on every tick.
        /// </summary>
        private void ApplyPet10RunFrame()
        {
            string[] frames;
            if (IsCaishen)
            {
                if (pet10FrameStyle == PetBaseStyle.Walk)
                {
                    frames = new[]
                    {
                        CaishenLeftRun,
                        CaishenFrontPose,
                        CaishenRightRun,
                        CaishenFrontPose
                    };
                }
                else
                {
                    frames = new[]
                    {
                        CaishenRightRun,
                        CaishenFrontPose,
                        CaishenLeftRun,
                        CaishenFrontPose
                    };
                }
            }
            else if (IsJintongYunu)
            {
                frames = new[]
                {
                    SpriteSideRun,
                    SpriteRunStep,
                    SpriteSideRun,
                    SpriteRunStep
                };
            }
            else if (IsSanta)
            {
                if (pet10FrameStyle == PetBaseStyle.Walk)
                {
                    frames = new[]
                    {
                        SpriteLookLeft,
                        SpriteSideRun,
                        SpriteLookLeft,
                        SpriteRunStep
                    };
                }
                else
                {
                    frames = new[]
                    {
                        SantaGiftOpenBack,
                        SpriteLookDown,
                        SantaGiftOpenBack,
                        SpriteRunStep
                    };
                }
            }
            else if (IsQuantityBaby)
            {
                ApplyQuantityBabySprite();
                return;
            }
            else if (pet10FrameStyle == PetBaseStyle.Walk)
            {
                frames = new[]
                {
                    Pet10Camera,
                    SpriteLookDown,
                    Pet10Camera,
                    SpriteLookDown
                };
            }
            else if (pet10FrameStyle == PetBaseStyle.Dribble)
            {
                frames = new[]
                {
                    SpriteLookDown,
                    Pet10Camera,
                    SpriteLookDown,
                    Pet10Camera
                };
            }
            else
            {
                frames = new[]
                {
                    SpriteLookDown,
                    Pet10Camera,
                    SpriteLookDown,
                    Pet10Camera
                };
            }

            SetSpritePose(frames[pet10FrameIndex % frames.Length]);
        }

        /// <summary>
        /// Milliseconds per frame. quantity_baby falls to the default values (Walk 380 ms, Dribble
        /// 240 ms, Run 220 ms). For example a 2300 ms pet10 walk at 380 ms per frame changes pose
        /// about six times.
        /// </summary>
        private int GetPet10FrameInterval(PetBaseStyle style)
        {
            if (IsCaishen)
            {
                return style == PetBaseStyle.Walk ? 320 : 220;
            }

            if (IsJintongYunu)
            {
                return style == PetBaseStyle.Walk ? 360 : 260;
            }

            if (IsSanta)
            {
                return style == PetBaseStyle.Walk ? 330 : 230;
            }

            if (style == PetBaseStyle.Walk)
            {
                return 380;
            }

            return style == PetBaseStyle.Dribble ? 240 : 220;
        }

        /// <summary>
        /// Setting the end time to MinValue makes any tick already queued stop the timer instead of
        /// advancing a frame.
        /// </summary>
        private void StopPet10FrameAnimation()
        {
            pet10FrameTimer.Stop();
            pet10FrameEndsAt = DateTime.MinValue;
            pet10FrameIndex = 0;
        }

        // 定时举止：大多时候静止、眨眼，偶尔走动或庆祝。
        private void ActionTimer_Tick(object sender, EventArgs e)
        {
            if (IsPet10)
            {
                Pet10ActionTimerTick();
                ScheduleNextAction();
                return;
            }

            if (IsCaishen)
            {
                CaishenPoseLibraryTick();
                ScheduleNextAction();
                return;
            }

            if (IsJintongYunu)
            {
                JintongYunuPoseLibraryTick();
                ScheduleNextAction();
                return;
            }

            if (IsSanta)
            {
                SantaPoseLibraryTick();
                ScheduleNextAction();
                return;
            }

            if (IsQuantityBaby)
            {
                QuantityBabyPoseLibraryTick();
                ScheduleNextAction();
                return;
            }

            // Vector pet: four outcomes with equal odds; the last shows either the level and title
            // or the progress, each through its own format string.
            var roll = random.Next(4);
            if (roll == 0)
            {
                PetMicroAction();
            }
            else if (roll == 1)
            {
                PetCelebrateAction();
            }
            else if (roll == 2)
            {
                BounceHop();
            }
            else
            {
                ShowBubble(random.NextDouble() < 0.5
                    ? string.Format(DecodeText("dJuibsPJszj7cID3IYeQj4zSYbfL5vQ="), currentLevel, GetTitleByLevel(currentLevel))
                    : string.Format(DecodeText("YYywhW1T9lC74pGz24W4Nw=="), currentProgress));
            }
            // Every branch reschedules, so the timer keeps firing at a fresh random interval for
            // whichever character is current.
            ScheduleNextAction();
        }

        /// <summary>
        /// A small idle gesture per character; the vector pet squashes both eyes to 8% height for
        /// 80 ms and back.
        /// </summary>
        private void PetMicroAction()
        {
            if (IsPet10)
            {
                Pet10PoseMicroAction();
                return;
            }

            if (IsCaishen)
            {
                CaishenHiFivePose();
                return;
            }

            if (IsJintongYunu)
            {
                JintongYunuBlink();
                return;
            }

            if (IsSanta)
            {
                SantaBlink();
                return;
            }

            if (IsQuantityBaby)
            {
                QuantityBabyBlink();
                return;
            }

            var blink = new DoubleAnimation(1, 0.08, TimeSpan.FromMilliseconds(80))
            {
                AutoReverse = true
            };
            LeftEyeScale.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
            RightEyeScale.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
        }

        /// <summary>
        /// Per-character celebration; the vector pet swings its right arm between -22 and 22
        /// degrees, four times, 180 ms each way.
        /// </summary>
        private void PetCelebrateAction()
        {
            if (IsPet10)
            {
                Pet10PointPose();
                return;
            }

            if (IsCaishen)
            {
                CaishenFanPose();
                return;
            }

            if (IsJintongYunu)
            {
                JintongYunuFanPose();
                return;
            }

            if (IsSanta)
            {
                SantaSackPose();
                return;
            }

            if (IsQuantityBaby)
            {
                QuantityBabyQuietNotice();
                return;
            }

            var wave = new DoubleAnimation(-22, 22, TimeSpan.FromMilliseconds(180))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(4),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            RightArmRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, wave);
        }

        /// <summary>
        /// Per-character jump; the vector pet hops the whole window up to 22 px and back in 210 ms
        /// each way.
        /// </summary>
        private void BounceHop()
        {
            if (IsPet10)
            {
                Pet10HeartLift();
                return;
            }

            if (IsCaishen)
            {
                CaishenRedFeverDance();
                return;
            }

            if (IsJintongYunu)
            {
                JintongYunuWorkflowFlash();
                return;
            }

            if (IsSanta)
            {
                SantaToyStack();
                return;
            }

            if (IsQuantityBaby)
            {
                QuantityBabyVictoryLine();
                return;
            }

            // The hop target is clamped to the screen, so near the top the hop gets shorter: with
            // the work area top at 0 and Top = 10, the target -12 becomes 6, a 4 px hop.
            double hopY = ClampPosition(Left, Top - 22).Y;
            var hop = new DoubleAnimation(Top, hopY, TimeSpan.FromMilliseconds(210))
            {
                AutoReverse = true,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(TopProperty, hop);
        }

        /// <summary>
        /// Sprite characters flash their glow from 0 to full at 210 ms and back to 0 by 520 ms; the
        /// vector pet fades its glow in over 230 ms and back out.
        /// </summary>
        private void FlashGlow()
        {
            if (IsSpritePet)
            {
                var glow = new DoubleAnimationUsingKeyFrames();
                glow.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                glow.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(210))));
                glow.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
                SpriteGlow.BeginAnimation(OpacityProperty, glow);
            }
            else
            {
                HappyGlow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230))
                {
                    AutoReverse = true
                });
            }
        }

        /// <summary>
        /// Null or empty text keeps the current bubble text. The bubble fades in over 180 ms, stays
        /// until 1450 ms and is gone at 1700 ms; calling again restarts the fade from 0.
        /// </summary>
        private void ShowBubble(string text = null)
        {
            if (!string.IsNullOrEmpty(text))
            {
                BubbleText.Text = text;
            }

            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1450))));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
            SpeechBubble.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// One coin per full 1000, clamped to 1..20: 500 gives floor(0.5) = 0, raised to 1; 4500
        /// gives 4; 50000 gives 50, capped at 20.
        /// </summary>
        private double CalculateCoins(double totalValue)
        {
            return Math.Max(1, Math.Min(20, Math.Floor(totalValue / 1000.0)));
        }

        /// <summary>
        /// Vector pet titles with thresholds 6, 10, 15 and 20, checked from the highest down so the
        /// highest threshold reached wins; level 12 gets the level 10 title. The other title
        /// methods follow the same pattern.
        /// </summary>
        private string GetTitleByLevel(int level)
        {
            if (level >= 20) return DecodeText("fZWMpI5hopihj6Ga1Jd4hg==");
            if (level >= 15) return DecodeText("IYeVloFm3Hiqb6GXxqOOnw==");
            if (level >= 10) return DecodeText("doxtko2THhTXf8i/mtzK5A==");
            if (level >= 6) return DecodeText("dJthp5xYxqaw/coBFDigpw==");
            return DecodeText("YYywhW1T9lC7j4GU2bKcsw==");
        }

        private string GetPet10TitleByLevel(int level)
        {
            if (level >= 20) return DecodeText("dY1mhou2zZiVjJeuk8OUgg==");
            if (level >= 15) return DecodeText("LYOmh4y2xL+vflCgnI6mgg==");
            if (level >= 10) return DecodeText("ZYdxhJHC8p5SpJmPr6GNjA==");
            if (level >= 6) return DecodeText("JXRxp4m2zZiO/rXbb+Nl8g==");
            return DecodeText("TH+Qjp9UxqahYdRxOfdyCg==");
        }

        private string GetCaishenTitleByLevel(int level)
        {
            if (level >= 20) return "合家欢愿诚";
            if (level >= 15) return "招财进宝可";
            if (level >= 10) return "福缘万贯多";
            if (level >= 6) return "进财惊喜座";
            return "客源旺盛座";
        }

        private string GetJintongYunuTitleByLevel(int level)
        {
            if (level >= 20) return DecodeText("h8KihMlz1g==");
            if (level >= 15) return DecodeText("hm2whUKXne3Wq4ye");
            if (level >= 10) return DecodeText("ladYk5+vldCak6c=");
            if (level >= 6) return DecodeText("hVCQjcqjnfKL4HXC");
            return DecodeText("wK7Wo5Choveij6Ga");
        }

        private string GetSantaTitleByLevel(int level)
        {
            if (level >= 20) return DecodeText("jJ+uh0+ugcmVjJeiearM");
            if (level >= 15) return DecodeText("IY6qhpRl8Ny9");
            if (level >= 10) return DecodeText("1oaSh6iJoZnKpXWf");
            if (level >= 6) return DecodeText("s4m6gbKDnfKL4HXD");
            return DecodeText("wK7Wo5Claq6/Y8Ju");
        }

        /// <summary>
        /// Below level 10 the quantity_baby title is just its name.
        /// </summary>
        private string GetQuantityBabyTitleByLevel(int level)
        {
            if (level >= 20) return DecodeText("Y4iYpZ+H3vy05bCj");
            if (level >= 15) return DecodeText("iJxu1LPa5Ma/jZyL");
            if (level >= 10) return DecodeText("KaFomJR22fi9");
            return QuantityBabyName;
        }

        /// <summary>
        /// Chooses the title method for the current character; the vector pet uses GetTitleByLevel.
        /// </summary>
        private string GetCurrentTitleByLevel(int level)
        {
            if (IsPet10)
            {
                return GetPet10TitleByLevel(level);
            }

            if (IsCaishen)
            {
                return GetCaishenTitleByLevel(level);
            }

            if (IsJintongYunu)
            {
                return GetJintongYunuTitleByLevel(level);
            }

            if (IsSanta)
            {
                return GetSantaTitleByLevel(level);
            }

            if (IsQuantityBaby)
            {
                return GetQuantityBabyTitleByLevel(level);
            }

            return GetTitleByLevel(level);
        }

        /// <summary>
        /// currentCharacter always holds one of the canonical keys set by NormalizeCharacter or the
        /// green fallback, so at most one of these checks is true at a time.
        /// </summary>
        private bool IsPet10
        {
            get { return currentCharacter.Equals(Pet10Character, StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsCaishen
        {
            get { return currentCharacter.Equals(CaishenCharacter, StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsJintongYunu
        {
            get { return currentCharacter.Equals(JintongYunuCharacter, StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsSanta
        {
            get { return currentCharacter.Equals(SantaCharacter, StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsQuantityBaby
        {
            get { return currentCharacter.Equals(QuantityBabyCharacter, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// False only for the green vector fallback.
        /// </summary>
        private bool IsSpritePet
        {
            get { return IsPet10 || IsCaishen || IsJintongYunu || IsSanta || IsQuantityBaby; }
        }

        /// <summary>
        /// Maps input case-insensitively to a canonical key; quantity_baby is also accepted by its
        /// display name. Null, empty or unrecognized input becomes the green vector character.
        /// </summary>
        private string NormalizeCharacter(string character)
        {
            if (string.Equals(character, Pet10Character, StringComparison.OrdinalIgnoreCase))
            {
                return Pet10Character;
            }

            if (string.Equals(character, CaishenCharacter, StringComparison.OrdinalIgnoreCase))
            {
                return CaishenCharacter;
            }

            if (string.Equals(character, JintongYunuCharacter, StringComparison.OrdinalIgnoreCase))
            {
                return JintongYunuCharacter;
            }

            if (string.Equals(character, SantaCharacter, StringComparison.OrdinalIgnoreCase))
            {
                return SantaCharacter;
            }

            if (string.Equals(character, QuantityBabyCharacter, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(character, QuantityBabyName, StringComparison.OrdinalIgnoreCase))
            {
                return QuantityBabyCharacter;
            }

            return GreenPetCharacter;
        }

        /// <summary>
        /// Loading is all-or-nothing: if any image fails (with OnLoad caching a missing image
        /// throws during EndInit), the dictionary is cleared and false is returned, so no partly
        /// loaded set is ever used. Once Pet10Camera is present, the images already loaded are
        /// reused without touching the resources again.
        /// </summary>
        private bool TryLoadPet10Sprites()
        {
            // Pet10Camera is the pose that SetPet10Sprite falls back to, so its presence marks a
            // complete load.
            if (pet10Sprites.Count > 0 && pet10Sprites.ContainsKey(Pet10Camera))
            {
                return true;
            }

            pet10Sprites.Clear();
            string[] names =
            {
                SpriteIdle,
                Pet10Camera,
                SpriteLookDown,
                Pet10LookingLeft,
                SpriteFrame0,
                SpriteFrame1,
                SpriteFrame2,
                SpriteLookLeft
            };

            try
            {
                foreach (string name in names)
                {
                    pet10Sprites[name] = LoadSpriteImage("pet10_sprites/" + name + ".png");
                }

                return true;
            }
            catch (Exception)
            {
                pet10Sprites.Clear();
                return false;
            }
        }

        /// <summary>
        /// Same all-or-nothing load as for pet10, keyed on SpriteIdle, which is the fallback pose
        /// for this character.
        /// </summary>
        private bool TryLoadCaishenSprites()
        {
            if (caishenSprites.Count > 0 && caishenSprites.ContainsKey(SpriteIdle))
            {
                return true;
            }

            caishenSprites.Clear();
            string[] names =
            {
                SpriteIdle,
                SpriteFan,
                SpriteFrame0,
                CaishenStreamerRight,
                CaishenStreamerLeft,
                CaishenPointForward,
                SpriteFrame1,
                CaishenWaveRight,
                CaishenPacket,
                CaishenLeftRun,
                CaishenFrontPose,
                CaishenRightRun,
                CaishenHeartHandsDown,
                CaishenHandClap,
                CaishenHeartHandsUp,
                SpriteFrame2
            };

            try
            {
                foreach (string name in names)
                {
                    caishenSprites[name] = LoadSpriteImage("caishen_sprites/" + name + ".png");
                }

                return true;
            }
            catch (Exception)
            {
                caishenSprites.Clear();
                return false;
            }
        }

        /// <summary>
        /// Same all-or-nothing load for jintongyunu from its own sprite folder.
        /// </summary>
        private bool TryLoadJintongYunuSprites()
        {
            if (jintongYunuSprites.Count > 0 && jintongYunuSprites.ContainsKey(SpriteIdle))
            {
                return true;
            }

            jintongYunuSprites.Clear();
            string[] names =
            {
                SpriteIdle,
                JintongHeartHands,
                JintongWaveRight,
                JintongWaveLeft,
                JintongPointUp,
                SpriteFrame2,
                SpriteFan,
                JintongApplause,
                SpriteOkay,
                SpriteCheer,
                JintongIdCard,
                JintongReviewCard,
                JintongPinkId,
                SpriteFrame0,
                SpriteRedCap,
                SpriteSideRun,
                SpriteRunStep
            };

            try
            {
                foreach (string name in names)
                {
                    jintongYunuSprites[name] = LoadSpriteImage("jintong_sprites/" + name + ".png");
                }

                return true;
            }
            catch (Exception)
            {
                jintongYunuSprites.Clear();
                return false;
            }
        }

        /// <summary>
        /// Same all-or-nothing load for santa from its own sprite folder.
        /// </summary>
        private bool TryLoadSantaSprites()
        {
            if (santaSprites.Count > 0 && santaSprites.ContainsKey(SpriteIdle))
            {
                return true;
            }

            santaSprites.Clear();
            string[] names =
            {
                SpriteIdle,
                SpriteSideRun,
                SpriteRunStep,
                SpriteLookDown,
                SantaGiftOpenBack,
                SpriteFan,
                SpriteFrame1,
                SpriteFrame0,
                SpriteCheer,
                SpriteOkay,
                SantaCart,
                SantaPushCart,
                SantaParcelDouble,
                SantaGiftSpotlight,
                SpriteFrame2,
                SpriteLookLeft,
                SpriteRedCap
            };

            try
            {
                foreach (string name in names)
                {
                    santaSprites[name] = LoadSpriteImage("santa_sprites/" + name + ".png");
                }

                return true;
            }
            catch (Exception)
            {
                santaSprites.Clear();
                return false;
            }
        }

        /// <summary>
        /// Resolves the sheet path, reuses frames already held by this window, then the static
        /// cache, and only then reads the file. A sheet in which no frame is detected becomes a
        /// single frame holding the whole image. A load failure stores an empty list and returns
        /// false, so ApplyCharacter falls back to the vector pet.
        /// </summary>
        private bool TryLoadQuantityBabySprites()
        {
            string sheetPath = GetQuantityBabySheetPath();
            if (string.IsNullOrWhiteSpace(sheetPath))
            {
                return false;
            }

            // A window that already has frames keeps them without taking the lock; they are never
            // cleared, so a later change of sheet path is not picked up.
            if (quantityBabyFrames.Count > 0)
            {
                return true;
            }

            // Holding the lock through the whole load means two windows asking for the same sheet
            // do not both slice it.
            lock (QuantityBabyCacheLock)
            {
                List<BitmapSource> cachedFrames;
                if (cachedQuantityBabySheets.TryGetValue(sheetPath, out cachedFrames) && cachedFrames.Count > 0)
                {
                    quantityBabyFrames = cachedFrames;
                    return true;
                }

                try
                {
                    if (!File.Exists(sheetPath))
                    {
                        return false;
                    }

                    cachedFrames = CreateQuantityBabyFrames(sheetPath).ToList();
                    if (cachedFrames.Count == 0)
                    {
                        cachedFrames.Add(LoadFileImage(sheetPath));
                    }

                    cachedQuantityBabySheets[sheetPath] = cachedFrames;
                    quantityBabyFrames = cachedFrames;
                    return quantityBabyFrames.Count > 0;
                }
                catch (Exception)
                {
                    cachedQuantityBabySheets[sheetPath] = new List<BitmapSource>();
                    return false;
                }
            }
        }

        /// <summary>
        /// An explicit path wins. Otherwise the sorted sheet list is indexed by spawnIndex modulo
        /// its length: with 5 sheets, spawnIndex 7 picks the third file (7 % 5 = 2). No sheets
        /// gives null, which makes the load fail.
        /// </summary>
        private string GetQuantityBabySheetPath()
        {
            if (!string.IsNullOrWhiteSpace(quantityBabySheetPath))
            {
                return quantityBabySheetPath;
            }

            List<string> sheetPaths = GetQuantityBabySheetPaths();
            if (sheetPaths.Count == 0)
            {
                return null;
            }

            return sheetPaths[spawnIndex % sheetPaths.Count];
        }

        /// <summary>
        /// Searches the candidate folders in order and returns the sorted top-level matches of the
        /// first folder that has any. Sorting case-insensitively keeps the mapping from spawnIndex
        /// to file the same from run to run.
        /// </summary>
        private List<string> GetQuantityBabySheetPaths()
        {
            foreach (string folder in GetQuantityBabyPaletteFolders())
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                List<string> sheetPaths = Directory.EnumerateFiles(folder, DecodeText("wo+oh7a6mSqR34KAsqW1Hw=="), SearchOption.TopDirectoryOnly)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (sheetPaths.Count > 0)
                {
                    return sheetPaths;
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Lazy sequence of candidate folders: one under the application base directory, one built
        /// from the base directory and normalized with GetFullPath, and one fixed path. Later
        /// candidates are only built if the earlier ones yield nothing.
        /// </summary>
        private IEnumerable<string> GetQuantityBabyPaletteFolders()
        {
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(appFolder, DecodeText("xriShMqesA=="), DecodeText("hoR9hIWlk5KonouMkp2kiYSLo50="));
            yield return Path.GetFullPath(Path.Combine(appFolder, DecodeText("3JOVk5eWk6ibk5g=")));
            yield return DecodeText("eJKXm7zd1oqdkNOapJGbhpKekpSZnpOgk52IkaCfoJe2jJmQndOakY3Um5aCo4uFmKCRobGgl6KakqbSjpudm53UmY+SmJKV0pOKkIuRndSOsdaOlpqGkZeUlIyEkNOmkpqUkYXUnpiCj6iH0a2PlqGG1KSGlJKbh42cnZ3TkaajpopdpI6m1ruZkJqdiIej08uVkIampNSXk4aXpc2IkZmMk5iRodO2l46Y16WUkpadkjWanqaY1KGM1YiMh5CPhpWV1puTkpWIiZSXocqFlpmnkYSSocqMhtSjk6GCjYeak4qSoZCjm5CTmKSC0YeRiKaQkdOlkpacpKLTpJKmndKRkJPUl9KHh5WMk4iSlZugn6SQnJORk5uWk57Uk4eH1o6IksqboZOS1LiC16iGm9O5utm7vNaaiqef5pOvo7bZs6yO16Wsq5meltazmeWzvorQsaKtr6+qoI2fkIySqKqtpa2hja2rrceH5KGxpZ2so4yqpa6r0ISv1ZW00p6Y0L+6k9yJ0Zmr1YeY1YiMh5CPhpWV1puTkpWIiZSXopKG0a2P1qGG1KSGgLGqrpukiteQotOKj9aGiOGRg8iXodOyl4fLmaGxottthtygkZ2qrsqZvKeTsZ2ffqZ/k4TXkauSkbuYsNaje4fKl4vKo4zRo5Ohh4eSjYbYj5CS26OVjpemoNqTm9Gok7Gd1YaCjtO2n9Cni+W9qaWLoJGlpJjRo5Sv1Z7UwpSGkLfSlqS6p7imvISsv4rOp4LSqNiSkNO7mrCR0qGGlNKdkpKqgpDPt5W7v6SkjaK2ldKrsqGul7DQm5uh0a6/1Yem1ZVrmLGOj7HSlZ3XlpuuiIuVmaCRoM2bh9KntbvWjK27oKeij9aPlqGG2KeY0IGPnaDSho/Tpq2+kqTGooStvJuSiaODnZ3SmYrap8LWm7DZr5rUjdiSkNSkgorUus6YiIuNtIKe0IiBkYOuuamAiYqlg8GU2YeGpI+nuZCYvoXQsNKESaW3xoDGqseEr66pwJPapNiKqJWggcqOsMqNy5CrsMaHokq8oYmctbyO");
        }

        /// <summary>
        /// Loads the whole sheet once and crops each detected rectangle from it. Each crop is
        /// frozen so it cannot change while the static cache shares it between windows.
        /// </summary>
        private IEnumerable<BitmapSource> CreateQuantityBabyFrames(string path)
        {
            List<BitmapSource> frames = new List<BitmapSource>();
            BitmapImage source = LoadFileImage(path);
            foreach (Int32Rect rect in DetectQuantityBabyFrames(path, source.PixelWidth, source.PixelHeight))
            {
                var cropped = new CroppedBitmap(source, rect);
                cropped.Freeze();
                frames.Add(cropped);
            }

            return frames;
        }

        /// <summary>
        /// Finds sprite frames as islands of opaque pixels. The sheet is redrawn through
        /// System.Drawing into a 32bpp ARGB bitmap at the WPF image's pixel size, so the rectangles
        /// found here line up with the BitmapImage that gets cropped. Every unvisited pixel with
        /// alpha above 24 seeds a flood fill. Islands that pass the size filter are padded by 8 px
        /// and sorted top to bottom, then left to right, so the frames come out in reading order.
        /// </summary>
        private List<Int32Rect> DetectQuantityBabyFrames(string path, int width, int height)
        {
            var rects = new List<Int32Rect>();
            using (var original = new System.Drawing.Bitmap(path))
            using (var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(original, 0, 0, width, height);
                System.Drawing.Rectangle fullRect = new System.Drawing.Rectangle(0, 0, width, height);
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(fullRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int stride = data.Stride;
                    // Math.Abs guards against a negative stride for bottom-up bitmaps; the buffer
                    // holds every row including stride padding.
                    byte[] pixels = new byte[Math.Abs(stride) * height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    // One marker byte per pixel, indexed y * width + x, independent of the stride
                    // used for pixel bytes.
                    byte[] visited = new byte[width * height];
                    // One queue reused for every component; each flood fill leaves it empty.
                    Queue<int> queue = new Queue<int>();

                    for (int y = 0; y < height; y++)
                    {
                        int rowStart = y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            int visitedIndex = y * width + x;
                            // In Format32bppArgb memory the bytes per pixel are blue, green, red,
                            // alpha, so offset 3 is alpha; alpha 24 or less counts as background.
                            if (visited[visitedIndex] != 0 || pixels[rowStart + x * 4 + 3] <= 24)
                            {
                                continue;
                            }

                            // Marks every pixel of this island as visited, so later scan positions
                            // inside it are skipped.
                            Int32Rect rect = FloodQuantityBabyComponent(x, y, width, height, stride, pixels, visited, queue, out int area);
                            if (IsQuantityBabyFrame(rect, area))
                            {
                                rects.Add(ExpandRect(rect, width, height, 8));
                            }
                        }
                    }
                }
                finally
                {
                    // Unlocks in finally so the bitmap is released even if the scan throws.
                    bitmap.UnlockBits(data);
                }
            }

            return rects
                .OrderBy(rect => rect.Y)
                .ThenBy(rect => rect.X)
                .ToList();
        }

        /// <summary>
        /// Breadth-first fill over the four direct neighbours. It counts opaque pixels in area and
        /// tracks the bounding box; width and height are inclusive, so an island spanning x 10..59
        /// is 50 px wide.
        /// </summary>
        private Int32Rect FloodQuantityBabyComponent(
            int startX,
            int startY,
            int width,
            int height,
            int stride,
            byte[] pixels,
            byte[] visited,
            Queue<int> queue,
            out int area)
        {
            int minX = startX;
            int maxX = startX;
            int minY = startY;
            int maxY = startY;
            area = 0;

            int startIndex = startY * width + startX;
            // The seed is marked visited before it is queued, matching the rule
            // TryVisitQuantityBabyPixel applies to every neighbour.
            visited[startIndex] = 1;
            queue.Enqueue(startIndex);

            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                int x = index % width;
                int y = index / width;
                area++;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;

                TryVisitQuantityBabyPixel(x - 1, y, width, height, stride, pixels, visited, queue);
                TryVisitQuantityBabyPixel(x + 1, y, width, height, stride, pixels, visited, queue);
                TryVisitQuantityBabyPixel(x, y - 1, width, height, stride, pixels, visited, queue);
                TryVisitQuantityBabyPixel(x, y + 1, width, height, stride, pixels, visited, queue);
            }

            return new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Skips coordinates outside the image, then marks the pixel visited whether or not it is
        /// opaque, so each pixel is tested only once; only opaque pixels are queued and grow the
        /// island.
        /// </summary>
        private void TryVisitQuantityBabyPixel(
            int x,
            int y,
            int width,
            int height,
            int stride,
            byte[] pixels,
            byte[] visited,
            Queue<int> queue)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }

            int visitedIndex = y * width + x;
            if (visited[visitedIndex] != 0)
            {
                return;
            }

            visited[visitedIndex] = 1;
            if (pixels[y * stride + x * 4 + 3] <= 24)
            {
                return;
            }

            queue.Enqueue(visitedIndex);
        }

        /// <summary>
        /// Keeps islands whose box is at least 48 by 48 and at most 420 by 340 and which hold at
        /// least 2400 opaque pixels. A 50 by 50 box with 2000 pixels is rejected as too sparse; a
        /// 60 by 60 box with 2500 pixels is kept.
        /// </summary>
        private bool IsQuantityBabyFrame(Int32Rect rect, int area)
        {
            if (rect.Width < 48 || rect.Height < 48)
            {
                return false;
            }

            if (area < 2400)
            {
                return false;
            }

            return rect.Width <= 420 && rect.Height <= 340;
        }

        /// <summary>
        /// Grows the rectangle by the padding on each side, clamped to the image: x = 3, width 50,
        /// padding 8 in a 100 px image gives left 0, right 61, width 61.
        /// </summary>
        private Int32Rect ExpandRect(Int32Rect rect, int width, int height, int padding)
        {
            int left = Math.Max(0, rect.X - padding);
            int top = Math.Max(0, rect.Y - padding);
            int right = Math.Min(width, rect.X + rect.Width + padding);
            int bottom = Math.Min(height, rect.Y + rect.Height + padding);
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Builds a resource URI from a fixed base plus the relative path. OnLoad decodes the image
        /// immediately, so failures surface here, and freezing makes the bitmap read-only.
        /// </summary>
        private BitmapImage LoadSpriteImage(string relativePath)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(DecodeText("n6WOqoKJr5tihqV3hLKlq4qFht2L2qeXmZOi2KGa0ZSvj4b2sqKmipqPhKKUkJefmaOqldiZk4LYrbvbmdChh4nIqIiUo5mchKSwmpzT2J6Y") + relativePath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// The path must be absolute, because the Uri is created with UriKind.Absolute.
        /// </summary>
        private BitmapImage LoadFileImage(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Does nothing unless the current character is pet10 and its images are available. An
        /// unknown pose name falls back to Pet10Camera; the other setters fall back to SpriteIdle
        /// in the same way.
        /// </summary>
        private void SetPet10Sprite(string name)
        {
            if (!IsPet10 || !TryLoadPet10Sprites())
            {
                return;
            }

            BitmapImage image;
            if (!pet10Sprites.TryGetValue(name, out image))
            {
                image = pet10Sprites[Pet10Camera];
            }

            SpritePetImage.Source = image;
        }

        private void SetCaishenSprite(string name)
        {
            if (!IsCaishen || !TryLoadCaishenSprites())
            {
                return;
            }

            BitmapImage image;
            if (!caishenSprites.TryGetValue(name, out image))
            {
                image = caishenSprites[SpriteIdle];
            }

            SpritePetImage.Source = image;
        }

        private void SetJintongYunuSprite(string name)
        {
            if (!IsJintongYunu || !TryLoadJintongYunuSprites())
            {
                return;
            }

            BitmapImage image;
            if (!jintongYunuSprites.TryGetValue(name, out image))
            {
                image = jintongYunuSprites[SpriteIdle];
            }

            SpritePetImage.Source = image;
        }

        private void SetSantaSprite(string name)
        {
            if (!IsSanta || !TryLoadSantaSprites())
            {
                return;
            }

            BitmapImage image;
            if (!santaSprites.TryGetValue(name, out image))
            {
                image = santaSprites[SpriteIdle];
            }

            SpritePetImage.Source = image;
        }

        /// <summary>
        /// Picks a random frame on every call, which is how quantity_baby shows motion: every pose
        /// change, blink and run frame is a new random frame from its sheet.
        /// </summary>
        private void ApplyQuantityBabySprite()
        {
            if (!IsQuantityBaby || !TryLoadQuantityBabySprites())
            {
                return;
            }

            quantityBabyFrame = quantityBabyFrames[random.Next(quantityBabyFrames.Count)];
            SpritePetImage.Source = quantityBabyFrame;
        }

        /// <summary>
        /// Routes a pose name to the current character's setter. quantity_baby ignores the name,
        /// and the green fallback reaches SetPet10Sprite, which does nothing for it.
        /// </summary>
        private void SetSpritePose(string name)
        {
            if (IsCaishen)
            {
                SetCaishenSprite(name);
                return;
            }

            if (IsJintongYunu)
            {
                SetJintongYunuSprite(name);
                return;
            }

            if (IsSanta)
            {
                SetSantaSprite(name);
                return;
            }

            if (IsQuantityBaby)
            {
                ApplyQuantityBabySprite();
                return;
            }

            SetPet10Sprite(name);
        }

        /// <summary>
        /// pet10's idle pose is Pet10Camera; every other sprite character uses SpriteIdle.
        /// </summary>
        private string GetIdlePose()
        {
            if (!IsPet10)
            {
                return SpriteIdle;
            }

            return Pet10Camera;
        }

        /// <summary>
        /// Pose shown while a sprite turns before travelling.
        /// </summary>
        private string GetTravelPose()
        {
            if (IsCaishen)
            {
                return CaishenLeftRun;
            }

            if (IsJintongYunu)
            {
                return JintongWaveRight;
            }

            if (IsSanta)
            {
                return SpriteLookLeft;
            }

            if (IsQuantityBaby)
            {
                return SpriteIdle;
            }

            return SpriteLookLeft;
        }

        /// <summary>
        /// Starts a new action: bumps the serial so older delayed steps are dropped, cancels the
        /// pending idle return and the run cycle, and clears the rotate/offset/scale motion, the
        /// ball, the goal and the vertical bob. It does not touch the window's Left/Top animations,
        /// so a move already under way keeps sliding. It returns the new serial, which the caller
        /// passes to RunAfterPet10Pause.
        /// </summary>
        private int BeginPetActionSerial()
        {
            pet10ActionSerial++;
            pet10PoseReturnTimer.Stop();
            StopPet10FrameAnimation();
            ClearSpriteActionMotion();
            StopBallFlight();
            HideSpriteGoal();
            PetBob.BeginAnimation(TranslateTransform.YProperty, null);
            PetBob.Y = 0;
            return pet10ActionSerial;
        }

        /// <summary>
        /// One-shot delay that stops on its first tick. The action is skipped if the window has
        /// closed, has switched to the vector pet, or has started another action. For example: an
        /// action with serial 5 schedules a step at 300 ms, another action starts at 100 ms and
        /// makes the serial 6, so the 300 ms step does nothing.
        /// </summary>
        private void RunAfterPet10Pause(int serial, int delayMs, Action action)
        {
            var delay = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(delayMs)
            };
            delay.Tick += (sender, e) =>
            {
                delay.Stop();
                if (isClosed || !IsSpritePet || pet10ActionSerial != serial)
                {
                    return;
                }

                action();
            };
            delay.Start();
        }

        /// <summary>
        /// Nine-entry cycle for pet10; Pet10ForwardPounce appears twice, at entries 1 and 5.
        /// </summary>
        private void Pet10ActionTimerTick()
        {
            int action = pet10ActionStep++ % 9;
            if (action == 0)
            {
                Pet10LookStroll();
            }
            else if (action == 1)
            {
                Pet10ForwardPounce();
            }
            else if (action == 2)
            {
                Pet10PointJump();
            }
            else if (action == 3)
            {
                Pet10PointPose();
            }
            else if (action == 4)
            {
                Pet10DribbleAction();
            }
            else if (action == 5)
            {
                Pet10ForwardPounce();
            }
            else if (action == 6)
            {
                Pet10WatchKick();
            }
            else if (action == 7)
            {
                Pet10LookBack();
            }
            else
            {
                Pet10RunBeginning();
            }
        }

        /// <summary>
        /// Walks 80 to 139 px left or right (Random.Next excludes the upper bound) and up to 14 px
        /// up or down, clamped to the screen by MoveTo.
        /// </summary>
        private void Pet10LookStroll()
        {
            ShowBubble(Pet10LookAroundLine);
            HideSpriteGoal();

            double distance = random.Next(80, 140);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            double nextX = Left + distance;
            double nextY = Top + random.Next(-14, 15);
            MoveTo(nextX, nextY, PetBaseStyle.Walk);
        }

        /// <summary>
        /// Moves 100 to 169 px with the Dribble style, so the ball is shown and bounced during the
        /// move.
        /// </summary>
        private void Pet10ForwardPounce()
        {
            ShowBubble(Pet10BackHuntLine);
            HideSpriteGoal();
            double distance = random.Next(100, 170);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }
            MoveTo(Left + distance, Top + random.Next(-10, 11), PetBaseStyle.Dribble);
        }

        /// <summary>
        /// Holds the Pet10Camera pose for 1 s; the idle return shows the same pose again.
        /// </summary>
        private void Pet10PointPose()
        {
            BeginPetActionSerial();
            SetPet10Sprite(Pet10Camera);
            PoseReturnToIdleAfter(1000);
        }

        /// <summary>
        /// Pose first, the ball kick 150 ms later, idle at 1050 ms.
        /// </summary>
        private void Pet10WatchKick()
        {
            int serial = BeginPetActionSerial();
            SetPet10Sprite(Pet10LookingLeft);
            RunAfterPet10Pause(serial, 150, PlaySpriteWatchImpact);
            PoseReturnToIdleAfter(1050);
        }

        /// <summary>
        /// Ball flies from x 29 to 60, peaking 18 px up, over 640 ms, and fades out. The fade would
        /// end 150 + 352 + 640 = 1142 ms after the kick started, so the 1050 ms idle return stops
        /// it first.
        /// </summary>
        private void PlaySpriteWatchImpact()
        {
            SetPet10Sprite(SpriteLookDown);
            ShowSpriteBall(29, 1);
            PlayBallFlight(29, 60, 0, -18, 640, true);
        }

        /// <summary>
        /// The goal is shown after BeginPetActionSerial, which hides it. Timeline: pose and goal at
        /// 0 ms, ball bounce at 170 ms, goal text and its bubble at 780 ms, idle at 1650 ms.
        /// </summary>
        private void Pet10PointJump()
        {
            int serial = BeginPetActionSerial();
            ShowBubble(Pet10PointAtWatchLine);
            SetPet10Sprite(Pet10LookingLeft);
            ShowSpriteGoal();
            RunAfterPet10Pause(serial, 170, PlaySpriteGoalCelebration);
            ScheduleSpriteGoalText(serial, 780);
            PoseReturnToIdleAfter(1650);
        }

        private void PlaySpriteGoalCelebration()
        {
            SetPet10Sprite(SpriteLookDown);
            ShowSpriteBall(28, 1);
            PlayBallCelebrationBounce(28);
        }

        /// <summary>
        /// The ball moves 28 px right and spins 1120 degrees over 560 ms, rising 25 px and settling
        /// 6 px above its start. The bounce holds its end value until StopBallFlight or
        /// ShowSpriteBall clears it.
        /// </summary>
        private void PlayBallCelebrationBounce(double ballX)
        {
            var moveX = new DoubleAnimation(ballX, ballX + 28, TimeSpan.FromMilliseconds(560))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var bounce = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(-25, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(230)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            var spin = new DoubleAnimation(0, 1120, TimeSpan.FromMilliseconds(560))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteBallOffset.BeginAnimation(TranslateTransform.XProperty, moveX);
            SpriteBallOffset.BeginAnimation(TranslateTransform.YProperty, bounce);
            SpriteBallRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        }

        /// <summary>
        /// Lifts the sprite 22 px by 230 ms and lands it at 560 ms; idle returns at 950 ms.
        /// </summary>
        private void Pet10HeartLift()
        {
            BeginPetActionSerial();
            SetPet10Sprite(SpriteFrame0);
            var lift = new DoubleAnimationUsingKeyFrames();
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(-22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(230)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
            PoseReturnToIdleAfter(950);
        }

        /// <summary>
        /// Moves 120 to 189 px left or right with the Run style, so MoveSpriteToNow hides the ball
        /// for this move.
        /// </summary>
        private void Pet10DribbleAction()
        {
            ShowBubble(Pet10PerimeterBounceLine);

            double distance = random.Next(120, 190);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-10, 11), PetBaseStyle.Run);
        }

        /// <summary>
        /// The new direction is the opposite of the current facing, computed at the start. Turn
        /// pose at 0 ms, SpriteFrame2 at 120 ms, flip at 270 ms, Pet10Camera at 470 ms, idle return
        /// at 1000 ms.
        /// </summary>
        private void Pet10LookBack()
        {
            int serial = BeginPetActionSerial();
            ShowBubble(Pet10LookBackLine);
            SetPet10Sprite(SpriteLookLeft);
            double direction = pet10FacingDirection >= 0 ? -1 : 1;
            RunAfterPet10Pause(serial, 120, () => SetPet10Sprite(SpriteFrame2));
            RunAfterPet10Pause(serial, 270, () =>
            {
                SpriteFacing.ScaleX = direction;
                pet10FacingDirection = direction;
                ApplySpriteGoalFacing();
                SetPet10Sprite(SpriteLookLeft);
            });
            RunAfterPet10Pause(serial, 470, () => SetPet10Sprite(Pet10Camera));
            PoseReturnToIdleAfter(1000);
        }

        private void Pet10RunBeginning()
        {
            BeginPetActionSerial();
            SetPet10Sprite(SpriteFrame1);
            PoseReturnToIdleAfter(1550);
        }

        /// <summary>
        /// 35% of the time it looks down; otherwise it shows Pet10Camera.
        /// </summary>
        private void Pet10PoseMicroAction()
        {
            BeginPetActionSerial();
            SetPet10Sprite(random.NextDouble() < 0.35 ? SpriteLookDown : Pet10Camera);
            PoseReturnToIdleAfter(900);
        }

        /// <summary>
        /// Does nothing for the vector pet. Restarting the shared timer means only the most recent
        /// requested delay takes effect.
        /// </summary>
        private void PoseReturnToIdleAfter(int delayMs)
        {
            if (!IsSpritePet)
            {
                return;
            }

            pet10PoseReturnTimer.Stop();
            pet10PoseReturnTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            pet10PoseReturnTimer.Start();
        }

        /// <summary>
        /// Stops first so the return runs once. It then clears motion, ball and goal before setting
        /// the idle pose; it leaves the serial unchanged.
        /// </summary>
        private void PetPoseReturnTimer_Tick(object sender, EventArgs e)
        {
            pet10PoseReturnTimer.Stop();
            if (isClosed || !IsSpritePet)
            {
                return;
            }

            ClearSpriteActionMotion();
            StopBallFlight();
            HideSpriteGoal();
            SetSpritePose(GetIdlePose());
        }

        /// <summary>
        /// x eases out to toX; y reaches peakY at 45% of the duration and lands at -2 by the end;
        /// the spin is 760 degrees. With fadeOut, opacity starts falling at 55% of the duration and
        /// takes a full duration to reach 0; for 640 ms the peak is at 288 ms and the fade starts
        /// at 352 ms.
        /// </summary>
        private void PlayBallFlight(double fromX, double toX, double fromY, double peakY, int durationMs, bool fadeOut)
        {
            var moveX = new DoubleAnimation(fromX, toX, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var moveY = new DoubleAnimationUsingKeyFrames();
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(fromY, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(peakY, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs * 0.45)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs)), new CubicEase { EasingMode = EasingMode.EaseIn }));

            var spin = new DoubleAnimation(0, 760, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            SpriteBallOffset.BeginAnimation(TranslateTransform.XProperty, moveX);
            SpriteBallOffset.BeginAnimation(TranslateTransform.YProperty, moveY);
            SpriteBallRotate.BeginAnimation(RotateTransform.AngleProperty, spin);

            if (fadeOut)
            {
                var vanish = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(durationMs))
                {
                    BeginTime = TimeSpan.FromMilliseconds(durationMs * 0.55),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseIn }
                };
                SpriteBallImage.BeginAnimation(OpacityProperty, vanish);
            }
        }

        /// <summary>
        /// Over the whole move the ball drifts 5 px right at 28%, back to +2 at 56%, and ends at
        /// toX. It dips 3 px between 1 and -2 and settles at 0, spinning 1080 degrees. For a 2100
        /// ms dribble the first key frame is at 588 ms.
        /// </summary>
        private void PlayDribbleBall(double fromX, double toX, int durationMs)
        {
            var moveX = new DoubleAnimationUsingKeyFrames();
            moveX.KeyFrames.Add(new EasingDoubleKeyFrame(fromX, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            moveX.KeyFrames.Add(new EasingDoubleKeyFrame(fromX + 5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs * 0.28)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            moveX.KeyFrames.Add(new EasingDoubleKeyFrame(fromX + 2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs * 0.56)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            moveX.KeyFrames.Add(new EasingDoubleKeyFrame(toX, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs)), new SineEase { EasingMode = EasingMode.EaseInOut }));

            var moveY = new DoubleAnimationUsingKeyFrames();
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs * 0.35)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs * 0.7)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            moveY.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs)), new SineEase { EasingMode = EasingMode.EaseInOut }));

            SpriteBallOffset.BeginAnimation(TranslateTransform.XProperty, moveX);
            SpriteBallOffset.BeginAnimation(TranslateTransform.YProperty, moveY);
            SpriteBallRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 1080, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        }

        /// <summary>
        /// Does nothing unless pet10's images are available. Running animations are removed before
        /// the base values are set, because an active animation overrides the local value.
        /// </summary>
        private void ShowSpriteBall(double ballX, double ballY)
        {
            if (!TryLoadPet10Sprites())
            {
                return;
            }

            SpriteBallImage.Visibility = Visibility.Visible;
            SpriteBallImage.BeginAnimation(OpacityProperty, null);
            SpriteBallImage.Opacity = 1;
            SpriteBallOffset.BeginAnimation(TranslateTransform.XProperty, null);
            SpriteBallOffset.BeginAnimation(TranslateTransform.YProperty, null);
            SpriteBallRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            SpriteBallOffset.X = ballX;
            SpriteBallOffset.Y = ballY;
            SpriteBallRotate.Angle = 0;
        }

        /// <summary>
        /// Copies only the sign of the sprite facing, so the goal text scale is exactly 1 or -1.
        /// </summary>
        private void ApplySpriteGoalFacing()
        {
            SpriteGoalTextFacing.ScaleX = SpriteFacing.ScaleX >= 0 ? 1 : -1;
        }

        /// <summary>
        /// Removes the ball animations, then sets the values back to hidden, unmoved and unrotated.
        /// </summary>
        private void StopBallFlight()
        {
            SpriteBallImage.BeginAnimation(OpacityProperty, null);
            SpriteBallOffset.BeginAnimation(TranslateTransform.XProperty, null);
            SpriteBallOffset.BeginAnimation(TranslateTransform.YProperty, null);
            SpriteBallRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            SpriteBallImage.Opacity = 0;
            SpriteBallImage.Visibility = Visibility.Collapsed;
            SpriteBallOffset.X = 0;
            SpriteBallOffset.Y = 0;
            SpriteBallRotate.Angle = 0;
        }

        /// <summary>
        /// Shows the goal at full opacity with its text hidden and reset to opacity 0 and scale 1,
        /// ready for ShowSpriteGoalText.
        /// </summary>
        private void ShowSpriteGoal()
        {
            ApplySpriteGoalFacing();
            SpriteGoal.Visibility = Visibility.Visible;
            SpriteGoal.BeginAnimation(OpacityProperty, null);
            SpriteGoal.Opacity = 1;
            SpriteGoalText.Visibility = Visibility.Collapsed;
            SpriteGoalText.BeginAnimation(OpacityProperty, null);
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            SpriteGoalText.Opacity = 0;
            SpriteGoalTextScale.ScaleX = 1;
            SpriteGoalTextScale.ScaleY = 1;
        }

        /// <summary>
        /// Removes all goal and goal-text animations, then hides both and resets the text scale.
        /// </summary>
        private void HideSpriteGoal()
        {
            SpriteGoal.BeginAnimation(OpacityProperty, null);
            SpriteGoalText.BeginAnimation(OpacityProperty, null);
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            SpriteGoal.Opacity = 0;
            SpriteGoal.Visibility = Visibility.Collapsed;
            SpriteGoalText.Opacity = 0;
            SpriteGoalText.Visibility = Visibility.Collapsed;
            SpriteGoalTextScale.ScaleX = 1;
            SpriteGoalTextScale.ScaleY = 1;
        }

        /// <summary>
        /// Ties the goal text to the action's serial, so a later action cancels it.
        /// </summary>
        private void ScheduleSpriteGoalText(int serial, int delayMs)
        {
            RunAfterPet10Pause(serial, delayMs, ShowSpriteGoalText);
        }

        /// <summary>
        /// Fades the text in over 140 ms while scaling it from 0.78 to 1 in 180 ms with a slight
        /// BackEase overshoot (amplitude 0.35), then shows the goal line in the bubble.
        /// </summary>
        private void ShowSpriteGoalText()
        {
            SpriteGoalText.Visibility = Visibility.Visible;
            SpriteGoalText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.78, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
            });
            SpriteGoalTextScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.78, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
            });
            ShowBubble(Pet10GoalScoredLine);
        }

        /// <summary>
        /// Removes animations before resetting the values, since an active animation would
        /// otherwise keep overriding them.
        /// </summary>
        private void ClearSpriteActionMotion()
        {
            SpriteRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            SpriteActionOffset.BeginAnimation(TranslateTransform.XProperty, null);
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, null);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            SpriteRotate.Angle = 0;
            SpriteActionOffset.X = 0;
            SpriteActionOffset.Y = 0;
            SpriteActionScale.ScaleX = 1;
            SpriteActionScale.ScaleY = 1;
        }

        /// <summary>
        /// Eight-entry cycle for caishen; the step counter is shared with the other libraries but
        /// only the current character's library reads it.
        /// </summary>
        private void CaishenPoseLibraryTick()
        {
            int action = pet10ActionStep++ % 8;
            if (action == 0)
            {
                CaishenSidePatrol();
            }
            else if (action == 1)
            {
                CaishenHiFivePose();
            }
            else if (action == 2)
            {
                CaishenHundredPack();
            }
            else if (action == 3)
            {
                CaishenFanPose();
            }
            else if (action == 4)
            {
                CaishenSidePounce();
            }
            else if (action == 5)
            {
                CaishenPointOut();
            }
            else if (action == 6)
            {
                CaishenLookBack();
            }
            else
            {
                CaishenRest();
            }
        }

        /// <summary>
        /// Walks 70 to 129 px left or right and up to 12 px up or down.
        /// </summary>
        private void CaishenSidePatrol()
        {
            ShowBubble(CaishenPatrolLine);
            double distance = random.Next(70, 130);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-12, 13), PetBaseStyle.Walk);
        }

        /// <summary>
        /// Runs 110 to 179 px left or right.
        /// </summary>
        private void CaishenSidePounce()
        {
            ShowBubble(CaishenPounceLine);
            double distance = random.Next(110, 180);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-10, 11), PetBaseStyle.Run);
        }

        /// <summary>
        /// Holds the fan pose for 1100 ms.
        /// </summary>
        private void CaishenFanPose()
        {
            BeginPetActionSerial();
            SetCaishenSprite(SpriteFan);
            PoseReturnToIdleAfter(1100);
        }

        /// <summary>
        /// Picks one of two poses with equal odds and holds it for 1250 ms.
        /// </summary>
        private void CaishenHiFivePose()
        {
            BeginPetActionSerial();
            SetCaishenSprite(random.NextDouble() < 0.5 ? CaishenStreamerRight : CaishenWaveRight);
            PoseReturnToIdleAfter(1250);
        }

        /// <summary>
        /// Holds the packet pose for 1500 ms and shows its bubble line.
        /// </summary>
        private void CaishenHundredPack()
        {
            BeginPetActionSerial();
            ShowBubble(CaishenPatLine);
            SetCaishenSprite(CaishenPacket);
            PoseReturnToIdleAfter(1500);
        }

        /// <summary>
        /// Holds the pointing pose for 1300 ms.
        /// </summary>
        private void CaishenPointOut()
        {
            BeginPetActionSerial();
            SetCaishenSprite(CaishenPointForward);
            PoseReturnToIdleAfter(1300);
        }

        /// <summary>
        /// Lifts the sprite 18 px by 220 ms and lands it at 540 ms; idle returns at 1050 ms.
        /// </summary>
        private void CaishenRedFeverDance()
        {
            BeginPetActionSerial();
            SetCaishenSprite(SpriteFrame0);
            var lift = new DoubleAnimationUsingKeyFrames();
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(-18, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(540)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
            PoseReturnToIdleAfter(1050);
        }

        /// <summary>
        /// Same turn as Pet10LookBack, with caishen poses: SpriteFrame2 at 120 ms, flip at 280 ms,
        /// idle pose at 500 ms, idle return at 1050 ms.
        /// </summary>
        private void CaishenLookBack()
        {
            int serial = BeginPetActionSerial();
            ShowBubble(Pet10LookBackLine);
            SetCaishenSprite(CaishenLeftRun);
            double direction = pet10FacingDirection >= 0 ? -1 : 1;
            RunAfterPet10Pause(serial, 120, () => SetCaishenSprite(SpriteFrame2));
            RunAfterPet10Pause(serial, 280, () =>
            {
                SpriteFacing.ScaleX = direction;
                pet10FacingDirection = direction;
                ApplySpriteGoalFacing();
                SetCaishenSprite(CaishenRightRun);
            });
            RunAfterPet10Pause(serial, 500, () => SetCaishenSprite(SpriteIdle));
            PoseReturnToIdleAfter(1050);
        }

        /// <summary>
        /// Holds SpriteFrame1 for 1600 ms.
        /// </summary>
        private void CaishenRest()
        {
            BeginPetActionSerial();
            SetCaishenSprite(SpriteFrame1);
            PoseReturnToIdleAfter(1600);
        }

        /// <summary>
        /// Nine-entry cycle for jintongyunu.
        /// </summary>
        private void JintongYunuPoseLibraryTick()
        {
            int action = pet10ActionStep++ % 9;
            if (action == 0)
            {
                JintongYunuRhythmAction();
            }
            else if (action == 1)
            {
                JintongYunuWebhookChime();
            }
            else if (action == 2)
            {
                JintongYunuFanPose();
            }
            else if (action == 3)
            {
                JintongYunuCardCheck();
            }
            else if (action == 4)
            {
                JintongYunuDash();
            }
            else if (action == 5)
            {
                JintongYunuInfoWave();
            }
            else if (action == 6)
            {
                JintongYunuBlink();
            }
            else if (action == 7)
            {
                JintongYunuLookBack();
            }
            else
            {
                JintongYunuJsonSpark();
            }
        }

        /// <summary>
        /// Walks 65 to 119 px left or right and up to 10 px up or down.
        /// </summary>
        private void JintongYunuRhythmAction()
        {
            ShowBubble(JintongBPIdLine);

            double distance = random.Next(65, 120);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-10, 11), PetBaseStyle.Walk);
        }

        /// <summary>
        /// Runs 95 to 159 px left or right.
        /// </summary>
        private void JintongYunuDash()
        {
            ShowBubble(JintongDashLine);

            double distance = random.Next(95, 160);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-9, 10), PetBaseStyle.Run);
        }

        /// <summary>
        /// The wiggle runs 3 * 380 = 1140 ms, just before the 1150 ms idle return.
        /// </summary>
        private void JintongYunuFanPose()
        {
            BeginPetActionSerial();
            SetJintongYunuSprite(SpriteFan);
            PlaySpriteWiggle(-3.5, 3.5, 3);
            PoseReturnToIdleAfter(1150);
        }

        /// <summary>
        /// Pulses the scale to 103.5% twice, 260 ms each way (1040 ms in all); idle returns at 1350
        /// ms.
        /// </summary>
        private void JintongYunuWebhookChime()
        {
            BeginPetActionSerial();
            ShowBubble(JintongRuntimeLog);
            SetJintongYunuSprite(JintongApplause);
            var pulse = new DoubleAnimation(1, 1.035, TimeSpan.FromMilliseconds(260))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            PoseReturnToIdleAfter(1350);
        }

        /// <summary>
        /// Alternates two poses at 90, 230, 370 and 500 ms; idle at 900 ms.
        /// </summary>
        private void JintongYunuBlink()
        {
            int serial = BeginPetActionSerial();
            SetJintongYunuSprite(SpriteCheer);
            RunAfterPet10Pause(serial, 90, () => SetJintongYunuSprite(SpriteOkay));
            RunAfterPet10Pause(serial, 230, () => SetJintongYunuSprite(SpriteCheer));
            RunAfterPet10Pause(serial, 370, () => SetJintongYunuSprite(SpriteOkay));
            RunAfterPet10Pause(serial, 500, () => SetJintongYunuSprite(SpriteCheer));
            PoseReturnToIdleAfter(900);
        }

        /// <summary>
        /// Swaps cards at 360 ms and back at 730 ms while stretching 2.2% tall and squeezing 0.8%
        /// narrow, 720 ms per repeat. At 1180 ms the idle return clears whatever of this motion is
        /// still running.
        /// </summary>
        private void JintongYunuCardCheck()
        {
            int serial = BeginPetActionSerial();
            SetJintongYunuSprite(JintongIdCard);
            RunAfterPet10Pause(serial, 360, () => SetJintongYunuSprite(JintongReviewCard));
            RunAfterPet10Pause(serial, 730, () => SetJintongYunuSprite(JintongIdCard));
            var stretch = new DoubleAnimation(1, 1.022, TimeSpan.FromMilliseconds(360))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            var squeeze = new DoubleAnimation(1, 0.992, TimeSpan.FromMilliseconds(360))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, stretch);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, squeeze);
            PoseReturnToIdleAfter(1180);
        }

        /// <summary>
        /// Wiggles ±2.6 degrees three times; idle at 1400 ms.
        /// </summary>
        private void JintongYunuInfoWave()
        {
            BeginPetActionSerial();
            ShowBubble(JintongInfoWaveLine);
            SetJintongYunuSprite(JintongPinkId);
            PlaySpriteWiggle(-2.6, 2.6, 3);
            PoseReturnToIdleAfter(1400);
        }

        /// <summary>
        /// Bobs 8 px three times at 190 ms each way (1140 ms); idle at 1250 ms.
        /// </summary>
        private void JintongYunuJsonSpark()
        {
            BeginPetActionSerial();
            ShowBubble(JintongSmallStep);
            SetJintongYunuSprite(SpriteRedCap);
            var bob = new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, bob);
            PoseReturnToIdleAfter(1250);
        }

        /// <summary>
        /// Lifts 24 px by 220 ms and lands at 560 ms; idle at 1180 ms.
        /// </summary>
        private void JintongYunuWorkflowFlash()
        {
            BeginPetActionSerial();
            SetJintongYunuSprite(SpriteFrame0);
            var lift = new DoubleAnimationUsingKeyFrames();
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(-24, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
            PoseReturnToIdleAfter(1180);
        }

        /// <summary>
        /// Turn with jintongyunu poses: SpriteFrame2 at 130 ms, flip at 320 ms, idle pose at 560
        /// ms, idle return at 1080 ms.
        /// </summary>
        private void JintongYunuLookBack()
        {
            int serial = BeginPetActionSerial();
            ShowBubble(Pet10LookBackLine);
            SetJintongYunuSprite(JintongWaveRight);
            double direction = pet10FacingDirection >= 0 ? -1 : 1;
            RunAfterPet10Pause(serial, 130, () => SetJintongYunuSprite(SpriteFrame2));
            RunAfterPet10Pause(serial, 320, () =>
            {
                SpriteFacing.ScaleX = direction;
                pet10FacingDirection = direction;
                ApplySpriteGoalFacing();
                SetJintongYunuSprite(JintongHeartHands);
            });
            RunAfterPet10Pause(serial, 560, () => SetJintongYunuSprite(SpriteIdle));
            PoseReturnToIdleAfter(1080);
        }

        /// <summary>
        /// Rotates between the two angles and lifts 4 px, 190 ms each way; each repeat takes 380
        /// ms. It uses the same rotate and offset transforms that ClearSpriteActionMotion resets.
        /// </summary>
        private void PlaySpriteWiggle(double fromAngle, double toAngle, int repeat)
        {
            var angle = new DoubleAnimation(fromAngle, toAngle, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(repeat),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteRotate.BeginAnimation(RotateTransform.AngleProperty, angle);

            var lift = new DoubleAnimation(0, -4, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(repeat),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
        }

        /// <summary>
        /// Nine-entry cycle for santa.
        /// </summary>
        private void SantaPoseLibraryTick()
        {
            int action = pet10ActionStep++ % 9;
            if (action == 0)
            {
                SantaGiftAction();
            }
            else if (action == 1)
            {
                SantaGiftCount();
            }
            else if (action == 2)
            {
                SantaSackPose();
            }
            else if (action == 3)
            {
                SantaCartUnload();
            }
            else if (action == 4)
            {
                SantaCartPush();
            }
            else if (action == 5)
            {
                SantaBlink();
            }
            else if (action == 6)
            {
                SantaParcelDrop();
            }
            else if (action == 7)
            {
                SantaToyStack();
            }
            else
            {
                SantaRest();
            }
        }

        /// <summary>
        /// Walks 70 to 124 px left or right.
        /// </summary>
        private void SantaGiftAction()
        {
            ShowBubble(SantaStrollLine);

            double distance = random.Next(70, 125);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-10, 11), PetBaseStyle.Walk);
        }

        /// <summary>
        /// Runs 105 to 169 px left or right.
        /// </summary>
        private void SantaCartPush()
        {
            ShowBubble(SantaCartLine);

            double distance = random.Next(105, 170);
            if (random.NextDouble() < 0.5)
            {
                distance = -distance;
            }

            MoveTo(Left + distance, Top + random.Next(-9, 10), PetBaseStyle.Run);
        }

        /// <summary>
        /// Sways ±3.2 degrees three times (1140 ms); idle at 1150 ms.
        /// </summary>
        private void SantaSackPose()
        {
            BeginPetActionSerial();
            SetSantaSprite(SpriteFan);
            PlaySpriteSway(-3.2, 3.2, 3);
            PoseReturnToIdleAfter(1150);
        }

        /// <summary>
        /// Picks one of two gift poses, pulses the scale to 104.5% twice; idle at 1350 ms.
        /// </summary>
        private void SantaGiftCount()
        {
            BeginPetActionSerial();
            ShowBubble(SantaGiftLine);
            SetSantaSprite(random.NextDouble() < 0.5 ? SantaGiftSpotlight : SantaParcelDouble);
            var pulse = new DoubleAnimation(1, 1.045, TimeSpan.FromMilliseconds(230))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            PoseReturnToIdleAfter(1350);
        }

        /// <summary>
        /// Cart pose, push pose at 430 ms, parcel pose at 920 ms, idle at 1550 ms.
        /// </summary>
        private void SantaCartUnload()
        {
            int serial = BeginPetActionSerial();
            ShowBubble(SantaUnloadLine);
            SetSantaSprite(SantaCart);
            RunAfterPet10Pause(serial, 430, () => SetSantaSprite(SantaPushCart));
            RunAfterPet10Pause(serial, 920, () => SetSantaSprite(SantaParcelDouble));
            PoseReturnToIdleAfter(1550);
        }

        /// <summary>
        /// The scale pulse and the sway animate different transforms, so both run together; idle at
        /// 1450 ms.
        /// </summary>
        private void SantaParcelDrop()
        {
            BeginPetActionSerial();
            ShowBubble(SantaDropLine);
            SetSantaSprite(SpriteRedCap);
            var pulse = new DoubleAnimation(1, 1.05, TimeSpan.FromMilliseconds(220))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            PlaySpriteSway(-3.6, 3.6, 3);
            PoseReturnToIdleAfter(1450);
        }

        /// <summary>
        /// Alternates two poses at 90, 240, 390 and 530 ms; idle at 930 ms.
        /// </summary>
        private void SantaBlink()
        {
            int serial = BeginPetActionSerial();
            SetSantaSprite(SpriteCheer);
            RunAfterPet10Pause(serial, 90, () => SetSantaSprite(SpriteOkay));
            RunAfterPet10Pause(serial, 240, () => SetSantaSprite(SpriteCheer));
            RunAfterPet10Pause(serial, 390, () => SetSantaSprite(SpriteOkay));
            RunAfterPet10Pause(serial, 530, () => SetSantaSprite(SpriteCheer));
            PoseReturnToIdleAfter(930);
        }

        /// <summary>
        /// Lifts 22 px by 210 ms and lands at 560 ms; idle at 1180 ms.
        /// </summary>
        private void SantaToyStack()
        {
            BeginPetActionSerial();
            SetSantaSprite(SpriteFrame0);
            var lift = new DoubleAnimationUsingKeyFrames();
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(-22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(210)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
            PoseReturnToIdleAfter(1180);
        }

        private void SantaRest()
        {
            BeginPetActionSerial();
            SetSantaSprite(SpriteFrame1);
            PoseReturnToIdleAfter(1600);
        }

        /// <summary>
        /// Same as PlaySpriteWiggle but with a 5 px lift.
        /// </summary>
        private void PlaySpriteSway(double fromAngle, double toAngle, int repeat)
        {
            var angle = new DoubleAnimation(fromAngle, toAngle, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(repeat),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteRotate.BeginAnimation(RotateTransform.AngleProperty, angle);

            var lift = new DoubleAnimation(0, -5, TimeSpan.FromMilliseconds(190))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(repeat),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, lift);
        }

        /// <summary>
        /// quantity_baby picks its action at random with equal odds and does not use the step
        /// counter.
        /// </summary>
        private void QuantityBabyPoseLibraryTick()
        {
            int roll = random.Next(5);
            if (roll == 0)
            {
                QuantityBabyQuietNotice();
            }
            else if (roll == 1)
            {
                QuantityBabyCoinParade();
            }
            else if (roll == 2)
            {
                QuantityBabyVictoryLine();
            }
            else if (roll == 3)
            {
                QuantityBabyBlink();
            }
            else
            {
                QuantityBabyAction();
            }
        }

        /// <summary>
        /// New random frame, sway ±4 degrees three times at 180 ms each way; idle at 1200 ms.
        /// </summary>
        private void QuantityBabyQuietNotice()
        {
            BeginPetActionSerial();
            ShowBubble(random.NextDouble() < 0.5 ? QuantityBabyNoticeLine : QuantityBabyIdleLine);
            ApplyQuantityBabySprite();
            var sway = new DoubleAnimation(-4, 4, TimeSpan.FromMilliseconds(180))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteRotate.BeginAnimation(RotateTransform.AngleProperty, sway);
            PoseReturnToIdleAfter(1200);
        }

        /// <summary>
        /// New random frame and a scale pulse to 108% three times; idle at 1250 ms.
        /// </summary>
        private void QuantityBabyCoinParade()
        {
            BeginPetActionSerial();
            ShowBubble(random.NextDouble() < 0.5 ? Pet10NoRewardMessage : QuantityBabyCoinLine);
            ApplyQuantityBabySprite();
            var pulse = new DoubleAnimation(1, 1.08, TimeSpan.FromMilliseconds(180))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            SpriteActionScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            PoseReturnToIdleAfter(1250);
        }

        /// <summary>
        /// New random frame and a 24 px hop peaking at 190 ms and landing at 520 ms; idle at 1100
        /// ms.
        /// </summary>
        private void QuantityBabyVictoryLine()
        {
            BeginPetActionSerial();
            ShowBubble(QuantityBabyCheerText);
            ApplyQuantityBabySprite();
            var hop = new DoubleAnimationUsingKeyFrames();
            hop.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            hop.KeyFrames.Add(new EasingDoubleKeyFrame(-24, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(190)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            hop.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            SpriteActionOffset.BeginAnimation(TranslateTransform.YProperty, hop);
            PoseReturnToIdleAfter(1100);
        }

        /// <summary>
        /// Just swaps to another random frame; the idle return at 900 ms swaps again.
        /// </summary>
        private void QuantityBabyBlink()
        {
            BeginPetActionSerial();
            ApplyQuantityBabySprite();
            PoseReturnToIdleAfter(900);
        }

        /// <summary>
        /// Shows the level and title or the progress, with equal odds, using the same format
        /// strings as the vector pet's action timer.
        /// </summary>
        private void QuantityBabyAction()
        {
            BeginPetActionSerial();
            ShowBubble(random.NextDouble() < 0.5
                ? string.Format(DecodeText("dJuibsPJszj7cID3IYeQj4zSYbfL5vQ="), currentLevel, GetQuantityBabyTitleByLevel(currentLevel))
                : string.Format(DecodeText("YYywhW1T9lC74pGz24W4Nw=="), currentProgress));
            ApplyQuantityBabySprite();
            PoseReturnToIdleAfter(1150);
        }

        /// <summary>
        /// Body colours use the same thresholds as the titles (6, 10, 15, 20), and level 5 or below
        /// keeps the level 1 colours. Both ears reuse the outer brush.
        /// </summary>
        private void ApplyLevelBody(int level)
        {
            string outerColor = Level1OuterColor;
            string innerColor = Level1InnerColor;
            if (level >= 20)
            {
                outerColor = Level20OuterColor;
                innerColor = Level20InnerColor;
            }
            else if (level >= 15)
            {
                outerColor = Level15OuterColor;
                innerColor = Level15InnerColor;
            }
            else if (level >= 10)
            {
                outerColor = Level10OuterColor;
                innerColor = Level10InnerColor;
            }
            else if (level >= 6)
            {
                outerColor = Level6OuterColor;
                innerColor = Level6InnerColor;
            }

            BodyOuter.Fill = (Brush)new BrushConverter().ConvertFromString(outerColor);
            BodyInner.Fill = (Brush)new BrushConverter().ConvertFromString(innerColor);
            LeftEar.Fill = BodyOuter.Fill;
            RightEar.Fill = BodyOuter.Fill;
        }

        /// <summary>
        /// Applies ClampPosition to the current position.
        /// </summary>
        private void EnsureOnScreen()
        {
            var position = ClampPosition(Left, Top);
            Left = position.X;
            Top = position.Y;
        }

        /// <summary>
        /// Keeps the whole window inside the bounds with a 6 px margin: with bounds.Right 1920 and
        /// Width 128, x can be at most 1786. If the window is larger than the bounds, Math.Max wins
        /// and pins it to the left or top margin.
        /// </summary>
        private Point ClampPosition(double x, double y)
        {
            var bounds = GetScreenBounds();
            x = Math.Max(bounds.Left + 6, Math.Min(bounds.Right - Width - 6, x));
            y = Math.Max(bounds.Top + 6, Math.Min(bounds.Bottom - Height - 6, y));
            return new Point(x, y);
        }

        /// <summary>
        /// Roaming pets use the whole work area. quantity_baby is limited to a strip at the top.
        /// For a 1920 by 1040 work area: columns = min(12, floor(1908 / 100)) = 12, rows = 1, fixed
        /// height = 98, strip height = min(max(170, 312), max(78 + 16, 98)) = 98.
        /// </summary>
        private Rect GetScreenBounds()
        {
            var workArea = SystemParameters.WorkArea;
            if (!IsQuantityBaby)
            {
                return workArea;
            }

            int columns = GetQuantityBabyColumnCount(workArea);
            double cellHeight = 90;
            int rows = Math.Max(1, (int)Math.Ceiling(QuantityBabyFixedCount / (double)columns));
            double fixedHeight = rows * cellHeight + 8;
            double regionHeight = Math.Min(Math.Max(170, workArea.Height * 0.30), Math.Max(Height + 16, fixedHeight));
            return new Rect(workArea.Left, workArea.Top, workArea.Width, regionHeight);
        }

        /// <summary>
        /// Places the window centred in its cell. In the 1920 by 98 strip: cells are max(100, 160)
        /// = 160 by max(86, 98) = 98; spawnIndex 3 gives column 3, x = 3 * 160 + (160 - 92) / 2 =
        /// 514 and y = (98 - 78) / 2 = 10 from the strip's left and top. ClampPosition then keeps
        /// the window inside the strip.
        /// </summary>
        private Point GetFixedQuantityBabyOrigin()
        {
            Rect bounds = GetScreenBounds();
            int columns = GetQuantityBabyColumnCount(bounds);
            int index = spawnIndex % QuantityBabyFixedCount;
            int row = index / columns;
            int column = index % columns;
            int rows = Math.Max(1, (int)Math.Ceiling(QuantityBabyFixedCount / (double)columns));
            double cellWidth = Math.Max(Width + 8, bounds.Width / columns);
            double cellHeight = Math.Max(Height + 8, bounds.Height / rows);
            double x = bounds.Left + column * cellWidth + Math.Max(4, (cellWidth - Width) / 2);
            double y = bounds.Top + row * cellHeight + Math.Max(4, (cellHeight - Height) / 2);
            return ClampPosition(x, y);
        }

        /// <summary>
        /// About one column per 100 px of width minus 12, clamped to 1..12; an 800 px work area
        /// gives floor(788 / 100) = 7 columns and therefore 2 rows.
        /// </summary>
        private int GetQuantityBabyColumnCount(Rect bounds)
        {
            double idealCellWidth = 100;
            int columns = (int)Math.Floor(Math.Max(1, bounds.Width - 12) / idealCellWidth);
            return Math.Max(1, Math.Min(QuantityBabyFixedCount, columns));
        }

        /// <summary>
        /// Stops before changing the interval so the next tick counts from now.
        /// </summary>
        private void ScheduleNextMove()
        {
            moveTimer.Stop();
            moveTimer.Interval = TimeSpan.FromMilliseconds(random.Next(2600, 5200));
            moveTimer.Start();
        }

        /// <summary>
        /// caishen has no branch of its own and takes the default 3.2 to 6.8 s range; quantity_baby
        /// acts most often, every 1.6 to 3.8 s.
        /// </summary>
        private void ScheduleNextAction()
        {
            actionTimer.Stop();
            if (IsPet10)
            {
                actionTimer.Interval = TimeSpan.FromMilliseconds(random.Next(2200, 4200));
            }
            else if (IsJintongYunu)
            {
                actionTimer.Interval = TimeSpan.FromMilliseconds(random.Next(2400, 4700));
            }
            else if (IsSanta)
            {
                actionTimer.Interval = TimeSpan.FromMilliseconds(random.Next(2400, 5000));
            }
            else if (IsQuantityBaby)
            {
                actionTimer.Interval = TimeSpan.FromMilliseconds(random.Next(1600, 3800));
            }
            else
            {
                actionTimer.Interval = TimeSpan.FromMilliseconds(random.Next(3200, 6800));
            }
            actionTimer.Start();
        }

        /// <summary>
        /// The handle is zero until the native window exists, so calls made before that do nothing.
        /// Setting Topmost alone is not enough; SetWindowPos also raises the window within the
        /// topmost band without moving, resizing or activating it.
        /// </summary>
        private void EnsureTopmost()
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            Topmost = true;
            SetWindowPos(
                hwnd,
                HwndTopmost,
                0,
                0,
                0,
                0,
                SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
        }
    }
}
