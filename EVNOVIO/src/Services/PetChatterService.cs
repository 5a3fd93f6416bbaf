/*
 * Runs a single shared instance that makes the pet speak short idle lines, taken either from a
 * built-in Chinese quote list or from text fetched from the server. After Start, a DispatcherTimer
 * checks two due times every 20 seconds. A local quote or an AI fetch fires only when the chatter
 * frequency setting allows it, the pet is enabled, streaming is off and no text box has focus.
 * Local quotes are dealt from a shuffled deck, and AI text comes from an authenticated GET with a
 * timeout. Both paths end in Speak, which hands the text to CommandBridgeService as a pet bubble,
 * and failures are dropped without speaking.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.UI.Xaml;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Pet idle chatter: LOCAL quotes + AI quotes from CX server (/api/pet/chitchat).
    /// Random gaps: LOCAL every 3–5 min, AI every 15–30 min.
    /// </summary>
    public sealed class PetChatterService
    {
        /// <summary>
        /// Lazy builds the one instance on first access to Instance, and the private constructor
        /// leaves no other way to create one.
        /// </summary>
        private static readonly Lazy<PetChatterService> _instance = new Lazy<PetChatterService>(() => new PetChatterService());
        public static PetChatterService Instance => _instance.Value;

        /// <summary>
        /// Due times are only checked on each tick, so a line can fire up to this many seconds
        /// after its scheduled moment.
        /// </summary>
        private const int TickIntervalSeconds = 20;
        private const int AiRequestTimeoutSeconds = 18;

        private static readonly HttpClient AiHttpClient = new HttpClient();

        private readonly DispatcherTimer _timer;
        private readonly Random _random;
        private readonly List<string> _localQuotes;
        /// <summary>
        /// Position of the next quote to speak in the shuffled deck; ShuffleLocalQuotes resets it
        /// to 0.
        /// </summary>
        private int _localIndex;
        private bool _started;
        /// <summary>
        /// While true, ticks return before looking at due times, so those times stay unchanged and
        /// any overdue chatter fires on the first tick after streaming ends.
        /// </summary>
        private bool _streaming;

        private DateTime _nextLocalUtc;
        private DateTime _nextAiUtc;

        private static readonly string[] LocalQuoteList = new[]
        {
           "欸……刚刚突然忘了我想干嘛了。算了，想起来再说。",
"哈哈，我发现“等一下”这个词真的特别好用，什么事情都可以等一下。",
"不是，怎么又这么晚了，我感觉我刚坐下来没多久啊。",
"嗯……今天状态有点怪，说忙吧，好像也没忙什么，说闲吧，也没闲下来。",
"我本来就想弄一个东西的，怎么稀里糊涂又搞出来这么多事情。",
"算了，先这样吧。再折腾下去感觉今天又没了。",
"有时候真的会突然很想出去走走，然后想到还得换鞋……算了。",
"我刚才脑子里有个特别好的想法，现在没了。\n……它可能不想见我。",
"哈哈，有些东西你不碰的时候觉得好复杂，一上手发现……好像也就这样。",
"我现在属于那种，知道应该干什么，但是完全不想干的状态。挺合理的。",
"这个事情应该很快。\n我为什么要说“应该”。",
"有时候电脑开着，音乐放着，就算什么都没干，好像也没那么无聊。",
"我觉得人类真的很奇怪，明明困了还不睡，明明饿了还要想吃什么。",
"刚才还想着今天早点休息，现在这个想法已经开始动摇了。",
"哦对，我突然想起来了。\n……算了，也不是很重要。",
"我本来只是想看看，真的就看看。然后就莫名其妙看到现在了。",
"有些东西我知道以后大概率不会再看，但现在删掉就是不行。",
"今天就先不追求效率了吧……感觉这个目标本身就挺累的。",
"欸，有时候事情多了反而不知道先干哪个。那就先坐会儿吧。",
"刚才突然觉得自己效率好高。冷静下来一看，好像也没干什么。",
"哈哈哈，我发现很多计划最大的阻力不是事情本身，是“开始”。",
"我现在有一点想吃东西。\n但又懒得起来。\n很合理。",
"有时候一天过得特别快，快到晚上才想起来“哦，我今天也活过来了”。",
"嗯……没什么，就是突然觉得安静下来还挺舒服。",
"我刚才认真想了一下，决定还是不想了。这个问题今天先放过我。",
"这个东西看起来不难。\n好了，我已经开始害怕了。",
"我宣布，今天不再增加任何新计划。\n……如果没有意外的话。",
"有时候真的不是懒，就是那个“启动一下”的过程特别麻烦。",
"刚刚还特别有精神，现在只想坐着。这个变化是不是有点快。",
"我觉得“先把这个弄完”是一个很危险的想法，因为后面通常还有一个。",
"哦，原来已经这么久了。\n时间是不是偷偷加速了？",
"有些事情就是这样，放着的时候一直惦记，做完以后又觉得“就这？”",
"我突然有点理解为什么人喜欢整理东西了。整理完看着确实挺舒服。",
"当然，整理到一半翻出来以前的东西然后开始看，是另一回事。",
"有时候我也不知道自己为什么突然想起一件几年前的事情。脑子挺随意的。",
"今天如果什么都没发生，好像也挺好。\n平平淡淡的，至少不用收拾残局。",
"我刚才是不是又走神了。\n……应该是。",
"哈哈，有些事情现在看特别严重，过两天再回头看，可能会觉得自己当时怎么这么较真。",
"我觉得偶尔什么都不想也挺正常的吧。反正脑子又不是 24 小时营业。",
"这个事情我现在确实不太想面对。嗯……先承认一下，好像也没什么。",
"有时候就是会突然有一点莫名其妙的烦躁，但又说不出来到底在烦什么。挺抽象的。",
"刚才突然觉得今天还不错。也没发生什么，就是这么觉得。",
"我发现晚上特别容易想一些奇奇怪怪的事情。白天怎么就没想到呢。",
"有时候会突然觉得“算了”，然后整个人就轻松一点了。也不知道是不是心理作用。",
"我本来想认真说点什么的……算了，感觉说出来也挺奇怪。",
"嗯，这个状态我也不知道该怎么形容。反正就，先这样吧。",
"有些事情真的不用非得想出一个特别漂亮的答案。能解决就行。",
"哈哈，刚才那个问题折腾半天，最后发现原因居然这么离谱。",
"今天也没什么特别的。\n但好像也没什么不好。",
"好了好了，不碎碎念了。你忙你的，我在旁边待着就行。",
"欸，刚才外面是不是有什么声音……算了，应该是我听错了。",
"我发现一个很奇怪的事情，越是找不到的东西，越觉得它明明就在眼前。",
"刚刚突然想喝水，然后就忘了。嗯，看来这个想法还得再来一次。",
"哈哈，有时候找东西能找到一堆别的东西，就是找不到原来那个。",
"我觉得桌面壁纸这种东西挺神奇的，天天看也不会觉得它在动。",
"哦对，原来今天已经是这个时候了。时间真的一点通知都不发。",
"有些事情一开始的时候觉得“应该十分钟吧”，然后两个小时过去了。",
"刚才那个念头挺重要的，可惜我现在只记得它挺重要。",
"嗯……感觉今天脑子里东西有点多。先别往里面塞了。",
"有时候明明知道东西放在哪里，就是不想去拿。这个属于什么心理活动？",
"我刚刚突然觉得，电脑桌其实挺像一个人的脑子。什么都有，就是不一定找得到。",
"有些文件名字起得特别认真，过几个月以后还是会不知道它到底是什么。",
"我觉得“最终版”“最终版2”“最终版真的最后一次”应该算一种传统文化。",
"刚刚看到一个以前留下来的东西，突然有点怀念。然后我又继续干活了。",
"有时候旧东西就是很奇怪，明明已经没用了，看到的时候还是舍不得扔。",
"欸，今天是不是应该做点什么来着……算了，想起来再说。",
"我很喜欢那种事情突然全部弄完的瞬间。就是会有一种……啊，终于。",
"但最奇怪的是，弄完以后通常又不知道该干嘛了。",
"有时候折腾半天只是为了让一个东西变得稍微顺眼一点。嗯，也算值得。",
"刚刚突然发现一个小问题，现在有点纠结要不要管它。管吧，好像有点烦；不管吧，又看得见。",
"我觉得人类对“差一点就完美”这件事情有一种奇怪的执着。",
"有时候一个东西明明已经能用了，但总觉得还能再改一点。然后就开始没完没了。",
"欸，这个想法好像不错。\n先记下来，不然过一会儿肯定忘。",
"我发现很多事情最舒服的状态就是刚刚做完，还没有开始想下一件。",
"有时候特别期待一件事情，真正到了以后反而挺平静的。也不知道为什么。",
"刚才突然有点开心，原因不明。那就先开心着吧。",
"我觉得偶尔心血来潮挺好的，虽然它通常不会提前打招呼。",
"有时候一个下午什么都没发生，但就是觉得过得很快。下午可能有自己的时间算法。",
"我刚刚盯着一个地方看了一会儿。现在回想起来，也不知道在看什么。",
"人好像特别擅长在很忙的时候想起一些完全不重要的事情。",
"欸，我突然想到一个问题……这个问题好像也没什么用。",
"有时候脑子里会突然播放一段以前听过的话，完全没有前因后果。挺神秘的。",
"我觉得有些歌就是这样，平时没感觉，突然某一天听到就觉得特别合适。",
"有时候换个地方坐一下，感觉连脑子都跟着换了个位置。",
"刚刚有一瞬间觉得今天特别适合出门。然后我看了一眼外面。还是算了。",
"天气好的时候总觉得应该出去，天气不好的时候又觉得待在家里挺舒服。",
"有时候不知道吃什么比真正吃什么还麻烦。",
"我觉得“随便吃点”是一个很容易把事情搞复杂的决定。",
"刚才突然有点饿，但认真想了一圈，又觉得好像也没那么饿。人真的很难伺候。",
"有些东西第一次见的时候觉得普通，过一阵子再看，突然觉得还挺好看的。",
"我发现晚上特别适合整理一些乱七八糟的想法。虽然整理完通常还是乱七八糟。",
"有时候突然想把所有东西都收拾干净，第二天又恢复原样。挺有生命力的。",
"刚刚想了一下，要是每天都这么过，好像也没什么。然后又觉得，好像也挺好的。",
"我挺喜欢一些没有安排的时间。你不用赶着去哪，也不用记得下一件事情是什么。",
"有时候就是会突然想起一个人，然后也没有什么特别的事情。就是想到了。",
"欸，人真的会变。以前觉得特别重要的事情，现在回头看，好像也没那么重要了。",
"有些事情当时觉得特别纠结，过了一阵子以后，甚至都想不起来自己当时在纠结什么。",
"我觉得“算了”有时候不是放弃，单纯就是懒得继续跟它较劲了。",
"刚刚突然觉得，如果什么事情都安排得太满，好像连发呆的时间都没有了。",
"嗯……今天就先这样吧。突然也没什么特别想说的了。"
        };

        private PetChatterService()
        {
            _random = new Random();
            // Copies the static list so shuffling reorders only this instance's deck, not the
            // shared array.
            _localQuotes = new List<string>(LocalQuoteList);
            ShuffleLocalQuotes();
            var now = DateTime.UtcNow;
            // Random.Next excludes its upper bound, so the first local gap is 3, 4 or 5 whole
            // minutes and the first AI gap is 15 to 30 minutes.
            _nextLocalUtc = now.AddMinutes(_random.Next(3, 6));
            _nextAiUtc = now.AddMinutes(_random.Next(15, 31));

            // The timer is configured here but does not run until Start is called.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(TickIntervalSeconds) };
            _timer.Tick += OnTick;
        }

        public void Start()
        {
            // Repeat calls return here, so the timer is never started twice.
            if (_started)
                return;
            _started = true;
            _timer.Start();
        }

        public void SetStreaming(bool streaming)
        {
            _streaming = streaming;
        }

        public void TriggerLocalNow()
        {
            // Skips the frequency, enabled, streaming and typing checks and leaves _nextLocalUtc
            // alone, but still advances the deck.
            Speak(NextLocalQuote());
        }

        public void TriggerAiNow()
        {
            // Passes debug=true, which appends ?debug=1 to the request; the task is discarded
            // because FetchAndSpeakAiAsync catches its own errors.
            _ = FetchAndSpeakAiAsync(true);
        }

        /// <summary>First greeting — AI only, no local fallback.</summary>
        public void TriggerGreeting()
        {
            if (!Models.ServerConfig.GetPetEnabled())
                return;
            // Only "off" blocks the greeting, so a frequency of "local" still sends the AI
            // request. Streaming and typing are not checked here.
            var frequency = Models.ServerConfig.GetPetChatterFrequency();
            if (frequency == "off")
                return;
            _ = FetchAndSpeakAiAsync(false);
        }

        private void OnTick(object sender, object e)
        {
            // The empty catch keeps exceptions from config reads or Speak from escaping the
            // timer's Tick handler.
            try
            {
                var frequency = Models.ServerConfig.GetPetChatterFrequency();
                if (frequency == "off" || !Models.ServerConfig.GetPetEnabled())
                    return;
                if (_streaming || IsUserTyping())
                    return;

                var now = DateTime.UtcNow;
                // "both" sets both flags; any value other than local, ai or both sets neither, and
                // the tick does nothing.
                var wantLocal = frequency == "local" || frequency == "both";
                var wantAi = frequency == "ai" || frequency == "both";

                if (wantLocal && now >= _nextLocalUtc)
                {
                    // The next slot is booked before speaking, so if Speak throws the due time has
                    // already moved on and the quote is not retried on every tick.
                    _nextLocalUtc = now.AddMinutes(_random.Next(3, 6));
                    Speak(NextLocalQuote());
                }

                if (wantAi && now >= _nextAiUtc)
                {
                    // Rescheduling before the fetch starts means a slow or failed request does not
                    // trigger another until the next 15–30 minute slot.
                    _nextAiUtc = now.AddMinutes(_random.Next(15, 31));
                    _ = FetchAndSpeakAiAsync();
                }
            }
            catch { }
        }

        private static bool IsUserTyping()
        {
            try
            {
                // The timer raises Tick on the UI thread, where the focus query runs; any
                // exception counts as not typing.
                var f = Windows.UI.Xaml.Input.FocusManager.GetFocusedElement();
                return f is Windows.UI.Xaml.Controls.TextBox || f is Windows.UI.Xaml.Controls.PasswordBox;
            }
            catch { return false; }
        }

        private void ShuffleLocalQuotes()
        {
            // Fisher–Yates shuffle: for each i from the last index down to 1, it swaps with a
            // random j in 0..i. For three items, i=2 picks j from 0..2 and then i=1 picks j from
            // 0..1.
            for (var i = _localQuotes.Count - 1; i > 0; i--)
            {
                var j = _random.Next(i + 1);
                var t = _localQuotes[i];
                _localQuotes[i] = _localQuotes[j];
                _localQuotes[j] = t;
            }
            _localIndex = 0;
        }

        private string NextLocalQuote()
        {
            // With N quotes, returning index N-1 pushes the index to N and reshuffles. The new
            // order can put the quote just spoken first, so it may repeat back to back across
            // decks.
            var q = _localQuotes[_localIndex];
            _localIndex++;
            if (_localIndex >= _localQuotes.Count)
                ShuffleLocalQuotes();
            return q;
        }

        private void Speak(string text)
        {
            // Empty or whitespace-only text produces no bubble.
            if (string.IsNullOrWhiteSpace(text))
                return;
            // The returned task is not awaited, so any failure inside the bubble call does not
            // reach this caller.
            Services.CommandBridgeService.Instance.NotifyPetBubbleAsync(text);
        }

        private async Task FetchAndSpeakAiAsync(bool debug = false)
        {
            string text;
            try
            {
                // The path is appended to the configured server URL without normalisation, so a
                // trailing slash on that URL gives a double slash.
                var url = Models.ServerConfig.GetServerUrl() + "/api/pet/chitchat" + (debug ? "?debug=1" : string.Empty);
                // After 18 seconds the token cancels SendAsync, which throws; the catch below ends
                // the attempt with no bubble.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(AiRequestTimeoutSeconds));
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                var token = Models.ServerConfig.GetToken();
                // Without a token the request goes out without an Authorization header.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                ClientIdentity.AddHeaders(request);

                // ConfigureAwait(false) lets the rest of the method, including Speak, continue on
                // a thread-pool thread rather than the UI thread.
                using var res = await AiHttpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                    return;
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Parse throws if the body is not a JSON object, and Value<string> returns null if
                // "text" is missing or null; both cases end with no bubble.
                var json = JObject.Parse(body);
                text = json["text"]?.Value<string>();
            }
            catch { return; }
            // Only non-blank text is spoken, trimmed of surrounding whitespace.
            if (!string.IsNullOrWhiteSpace(text))
                Speak(text.Trim());
        }
    }
}
