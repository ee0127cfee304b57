/*
 * Drives a browser through a Kyocera device's web address book to add one SMB scan destination,
 * then reads it back to confirm it was stored. RegisterSmb opens a KyoceraBrowser and hands off to
 * Register. Register locks onto the device origin, checks the model text and opens the address
 * book. It then pages through the list to reject a duplicate name, opens the new-contact form,
 * fills and verifies the fields, submits once, and re-reads the list and the detail view. Every
 * JavaScript snippet passes through Script, which checks the page origin and prepends the Dom
 * helpers. The polling helpers retry an evaluation every 200 ms until it returns non-empty text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
namespace PrinterSetup
{
    static internal class KyoceraAddressBook
    {
        /// <summary>
        /// Gathers the top document and every visible same-origin frame document into docs,
        /// recursing and skipping repeats; cross-origin frames are dropped by the try/catch. find
        /// returns the first visible match across docs. put sets the value through the native input
        /// setter and fires input, change and keyup, so page bindings see it; it throws on a
        /// missing, hidden or disabled input. link returns a row's second anchor whose trimmed text
        /// equals the given name.
        /// </summary>
        const string Dom = "\r\nvar docs=[];function walk(d){if(!d||docs.indexOf(d)>=0)return;docs.push(d);Array.from(d.querySelectorAll('frame,iframe')).forEach(function(f){try{if(f.getClientRects().length&&f.contentWindow.location.origin===location.origin)walk(f.contentDocument);}catch(e){}});}walk(document);\r\nfunction find(s){for(var i=0;i<docs.length;i++){var es=docs[i].querySelectorAll(s);for(var j=0;j<es.length;j++){if(visible(es[j]))return es[j];}}return null;}\r\nfunction visible(e){return e&&e.getClientRects().length>0;}\r\nfunction put(e,v){if(!e||!visible(e)||e.disabled)throw Error('Missing input');e.focus();e.click();var w=e.ownerDocument.defaultView;Object.getOwnPropertyDescriptor(w.HTMLInputElement.prototype,'value').set.call(e,v);e.dispatchEvent(new w.Event('input',{bubbles:true}));e.dispatchEvent(new w.Event('change',{bubbles:true}));e.dispatchEvent(new w.KeyboardEvent('keyup',{key:'End',code:'End',keyCode:35,which:35,bubbles:true}));e.blur();}\r\nfunction link(t){for(var i=0;i<docs.length;i++){var rows=docs[i].querySelectorAll('input[id^=cusdoc]');for(var j=0;j<rows.length;j++){var a=(rows[j].closest('tr')||rows[j].closest('.list-default-wrap')).querySelectorAll('a');if(a.length>=2&&visible(a[1])&&a[1].textContent.trim()===t)return a[1];}}return null;}\r\n";
        /// <summary>
        /// Returns the address number only when the number and name inputs share a document, that
        /// document is past loading, the name is still empty, and the URL marks a new contact (arg4
        /// "0", or no arg4 on the new-contact page); the number must be all digits. An empty result
        /// means keep polling.
        /// </summary>
        internal const string NewForm = "var e=find('input[name=arg06_sID]');var n=find('input[name=arg07_Name]');if(!e||!n||e.ownerDocument!==n.ownerDocument)return '';var d=e.ownerDocument;if(d.readyState==='loading'||n.value!=='')return '';var u=new URL(d.URL);var mode=u.searchParams.get('arg4');var isNew=mode==='0'||(mode===null&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(u.pathname));return isNew&&/^\\d+$/.test(e.value.trim())?e.value.trim():'';";
        /// <summary>
        /// Sorts out why the form is absent: "not-opened" when no visible new-contact iframe
        /// exists, "unavailable" when its document cannot be read, "blank" for about:blank,
        /// "server-error" when the body shows a 500 text, otherwise "incomplete".
        /// </summary>
        const string ContactState = "var frames=docs.flatMap(function(d){return Array.from(d.querySelectorAll('iframe'));}).filter(function(f){return visible(f)&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});if(!frames.length)return 'not-opened';try{var d=frames[0].contentDocument;if(!d)return 'unavailable';if(d.URL==='about:blank')return 'blank';return /500\\s+Internal Server Error/i.test(d.body?d.body.innerText:'')?'server-error':'incomplete';}catch(e){return 'unavailable';}";
        /// <summary>
        /// Builds meta for the shown list page and leaves the return to the caller; it yields ''
        /// while arg3 is set or no range text is found. The range comes from the bound footer, else
        /// the newer footer layout, else "0 - 0 / 0" for a fully loaded empty list. Example: "11 -
        /// 20 / 23" gives First 11, Last 20, Total 23 and needs exactly 10 non-null names.
        /// </summary>
        const string ReadPage = "\r\nvar e=find('[data-bind=\"click: AddrxAdd\"]');if(!e)return '';var d=e.ownerDocument;\r\nif((new URL(d.URL).searchParams.get('arg3')||'')!=='')return '';\r\nvar footer=Array.from(d.querySelectorAll('[data-bind]')).find(function(x){return (x.getAttribute('data-bind')||'').indexOf('html: addressText')>=0;});\r\nvar rangeText=footer?footer.textContent:'';\r\nif(!footer){var modern=d.querySelector('#footerFixed .info .right');if(modern)rangeText=modern.textContent;else{var ready=Array.from(d.querySelectorAll('#dataFixed [data-bind]')).find(function(x){return x.getAttribute('data-bind')==='visible: allDocReady()';});var loading=Array.from(d.querySelectorAll('#dataFixed [data-bind]')).find(function(x){return x.getAttribute('data-bind')==='visible: !allDocReady()';});if(ready&&visible(ready)&&loading&&!visible(loading)&&ready.children.length===0&&ready.textContent.trim()===''&&d.querySelector('#footerFixed'))rangeText='0 - 0 / 0';else return '';}}\r\nvar range=rangeText.replace(/\\u00a0/g,' ').match(/(\\d+)\\s*-\\s*(\\d+)\\s*\\/\\s*(\\d+)/);if(!range)return '';\r\nvar b=d.querySelector('#anchor b')||d.querySelector('#footerFixed .pager .current');var p=b?Number(b.textContent.trim()):Number(new URL(d.URL).searchParams.get('arg1')||'1');\r\nvar names=Array.from(d.querySelectorAll('input[id^=cusdoc]')).map(function(x){var links=(x.closest('tr')||x.closest('.list-default-wrap')).querySelectorAll('a');return links.length>=2?links[1].textContent.trim():null;});\r\nvar meta={Page:p,First:Number(range[1]),Last:Number(range[2]),Total:Number(range[3]),Names:names};\r\nif(names.some(function(n){return n===null;})||names.length!==(meta.Total===0?0:meta.Last-meta.First+1))return '';\r\n";
        /// <summary>
        /// Yields 'closed' only once no visible new-contact iframe remains in any collected
        /// document.
        /// </summary>
        const string ContactClosed = "return docs.some(function(d){return Array.from(d.querySelectorAll('iframe')).some(function(f){return visible(f)&&/AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});})?'':'closed';";
        /// <summary>
        /// Matches M6630, M6630cidn or MA3500cifx as a whole word, ignoring case; null is treated
        /// as empty and fails.
        /// </summary>
        public static bool IsSupported(string model)
        {
            return Regex.IsMatch(model ?? "", @"\b(?:M6630(?:cidn)?|MA3500cifx)\b",
                RegexOptions.IgnoreCase);
        }
        internal static bool IsDeviceOrigin(string value, string ip)
        {
            Uri o;
            return Uri.TryCreate(value, UriKind.Absolute, out o)
                && (o.Scheme == "http" || o.Scheme == "https")
                && o.IsDefaultPort && o.Host == ip && o.UserInfo.Length == 0
                && o.AbsolutePath == "/" && o.Query.Length == 0 && o.Fragment.Length == 0;
        }
        /// <summary>
        /// Polls for up to about 20 seconds (100 tries, 200 ms apart) and returns the origin the
        /// browser actually landed on, so a switch between http and https after opening is
        /// followed.
        /// </summary>
        static string DeviceOrigin(IKyoceraBrowser browser, string ip)
        {
            for (int i = 0; i < 100; i++)
            {
                string origin = browser.Evaluate("location.origin");
                if (IsDeviceOrigin(origin, ip)) return origin;
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("복합기 연결을 확인하지 못했어요. HTTPS 인증서와 장비 웹 접속 상태를 확인해 주세요. 인증서 검증은 생략하지 않습니다.");
        }
        /// <summary>
        /// Romanizes each Hangul syllable with Unicode arithmetic: n = code − 0xAC00, initial
        /// n/588, medial (n%588)/28, final n%28. Example: '한' is U+D55C, so n = 10588, giving
        /// first[18] "h", middle[0] "a" and last[4] "n", which becomes "Han". "한글" yields "Han
        /// Geul". Each syllable becomes its own capitalized word. Runs of ASCII letters, digits, _,
        /// - and . are kept whole, and any other character just splits words.
        /// </summary>
        public static string EnglishName(string name)
        {
            string[] first = { "g", "kk", "n", "d", "tt", "r", "m", "b", "pp", "s", "ss",
                "", "j", "jj", "ch", "k", "t", "p", "h" };
            string[] middle = { "a", "ae", "ya", "yae", "eo", "e", "yeo", "ye", "o", "wa", "wae",
                "oe", "yo", "u", "wo", "we", "wi", "yu", "eu", "ui", "i" };
            string[] last = { "", "k", "k", "k", "n", "n", "n", "t", "l", "k", "m", "l", "l", "l",
                "p", "l", "m", "p", "p", "t", "t", "ng", "t", "t", "k", "t", "p", "t" };
            var parts = new List<string>();
            var buffer = new StringBuilder();
            foreach (char c in name ?? "")
            {
                if (c >= 0xAC00 && c <= 0xD7A3)
                {
                    // Flushes any pending ASCII run first, so text glued to a syllable still
                    // becomes a separate word.
                    if (buffer.Length > 0) { parts.Add(buffer.ToString()); buffer.Length = 0; }
                    int n = c - 0xAC00;
                    string syl = first[n / 588] + middle[(n % 588) / 28] + last[n % 28];
                    parts.Add(char.ToUpperInvariant(syl[0]) + syl.Substring(1));
                }
                else if ((c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')))
                    buffer.Append(c);
                else if (buffer.Length > 0) { parts.Add(buffer.ToString()); buffer.Length = 0; }
            }
            if (buffer.Length > 0) parts.Add(buffer.ToString());
            string text = string.Join(" ", parts.ToArray());
            // Cuts to the 32 characters Validate allows for the English name and trims a space
            // left at the cut.
            return text.Length <= 32 ? text : text.Substring(0, 32).TrimEnd();
        }
        /// <summary>
        /// Throws an ArgumentException with a user-facing message at the first failing check.
        /// Register calls it again, so direct callers get the same rules.
        /// </summary>
        public static void Validate(string ip, string name, string english, string host,
            string share, string user, string pass)
        {
            IPAddress address;
            // The dotted-quad regex also rejects short forms such as "10.1" that
            // IPAddress.TryParse accepts.
            if (!IPAddress.TryParse(ip, out address)
                || address.AddressFamily != AddressFamily.InterNetwork
                || !Regex.IsMatch(ip, @"^\d+\.\d+\.\d+\.\d+$"))
                throw new ArgumentException("복합기 IPv4 주소를 확인해 주세요.");
            if (string.IsNullOrWhiteSpace(name) || name.Length > 32 || Regex.IsMatch(name, @"[\x00-\x1f]"))
                throw new ArgumentException("주소록 이름은 1~32자로 입력해 주세요.");
            if (string.IsNullOrWhiteSpace(english) || english.Length > 32
                || !Regex.IsMatch(english, @"^[A-Za-z0-9 ._-]+$"))
                throw new ArgumentException("이름(영문)은 영문·숫자 1~32자로 입력해 주세요.");
            if (string.IsNullOrWhiteSpace(host) || host.Length > 64
                || !Regex.IsMatch(host, @"^[A-Za-z0-9_.-]+$"))
                throw new ArgumentException("받을 PC의 호스트 이름 또는 IPv4 주소를 선택해 주세요.");
            // The account must be exactly "scan", and the password must have at least 4 characters
            // and no CR, LF or NUL.
            if (!Regex.IsMatch(share ?? "", @"^[A-Za-z0-9_.$-]{1,40}$") || user != "scan"
                || string.IsNullOrEmpty(pass) || pass.Length < 4
                || pass.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new ArgumentException(
                    "교세라는 공유 이름(영문·숫자·_.$- 1~40자), 계정 scan과 공유폴더 설정에 사용한 비밀번호(4자 이상)를 입력해 주세요.");
        }
        /// <summary>
        /// The origin is JSON-serialized into a string literal, and the wrapper throws before any
        /// helper runs if the page has left that origin. Because Dom is prepended each time, docs
        /// is rebuilt on every call and sees frames that changed between calls.
        /// </summary>
        static string Script(string origin, string body)
        {
            var js = new JavaScriptSerializer();
            return "(function(){if(location.origin!==" + js.Serialize(origin)
                + ")throw Error('Unexpected origin');" + Dom + body + "})()";
        }
        /// <summary>
        /// Returns the element's centre in top-level viewport coordinates for a real pointer click.
        /// It checks that the element itself, or a child, is hit at that point. It then climbs the
        /// frame chain, adding each frame's offset and border, and checks that each frame is the
        /// hit in its parent. A covered button throws instead of returning a point.
        /// </summary>
        internal static string PointerScript(string origin, string expression)
        {
            return Script(origin, "var e=" + expression
                + ";if(!visible(e)||e.disabled)throw Error('Missing navigation button');"
                + "e.scrollIntoView({block:'center',inline:'center'});"
                + "var r=e.getBoundingClientRect();var x=r.left+r.width/2,y=r.top+r.height/2;"
                + "var d=e.ownerDocument;var hit=d.elementFromPoint(x,y);"
                + "if(!hit||!(hit===e||e.contains(hit)))throw Error('Navigation button covered');"
                + "while(d.defaultView.frameElement){var f=d.defaultView.frameElement;var p=f.getBoundingClientRect();"
                + "x+=p.left+f.clientLeft;y+=p.top+f.clientTop;d=f.ownerDocument;"
                + "var parentHit=d.elementFromPoint(x,y);if(parentHit!==f)throw Error('Navigation frame covered');}"
                + "return JSON.stringify({x:x,y:y});");
        }
        /// <summary>
        /// Uses a pointer click when the browser also implements IKyoceraPointer; otherwise it runs
        /// the fallback script, which clicks inside the page.
        /// </summary>
        static void ClickNavigation(IKyoceraBrowser browser, string origin, string expression, string fallback)
        {
            var pointer = browser as IKyoceraPointer;
            if (pointer != null) pointer.Click(PointerScript(origin, expression));
            else browser.Evaluate(Script(origin, fallback));
        }
        /// <summary>
        /// Allows 100 attempts, about 20 seconds, and throws the given message if every attempt
        /// returns empty.
        /// </summary>
        static string Wait(IKyoceraBrowser browser, string origin, string body, string failure)
        {
            string value = TryWait(browser, origin, body, 100);
            if (value.Length > 0) return value;
            throw new InvalidOperationException(failure);
        }
        /// <summary>
        /// Exceptions from Evaluate are not caught here, so a script error ends the wait at once.
        /// </summary>
        static string TryWait(IKyoceraBrowser browser, string origin, string body, int attempts)
        {
            for (int i = 0; i < attempts; i++)
            {
                string value = browser.Evaluate(Script(origin, body));
                if (value.Length > 0) return value;
                Thread.Sleep(200);
            }
            return "";
        }
        internal static void ValidatePage(AddressPage p)
        {
            // Limits the page to 1–100 and the total to 0–1000, and rejects a missing name list or
            // a null name.
            if (p == null || p.Page < 1 || p.Page > 100 || p.Total < 0 || p.Total > 1000
                || p.Names == null || p.Names.Exists(n => n == null)) throw new InvalidOperationException("주소장 목록 형식을 확인하지 못했어요. 저장하지 않았습니다.");
            int expected = p.Total == 0 ? 0 : p.Last - p.First + 1;
            // The row count must equal Last − First + 1, or 0 when Total is 0. A non-empty list
            // also needs 1 ≤ First ≤ Last ≤ Total.
            if (expected != p.Names.Count || (p.Total > 0 && (p.First < 1 || p.Last < p.First || p.Last > p.Total))) throw new InvalidOperationException("주소장 목록 일부를 읽지 못했어요. 저장하지 않았습니다.");
        }
        /// <summary>
        /// With expected 0, it accepts whatever page is shown. Otherwise it waits until the page
        /// number matches, so a frame still showing the previous page is not read.
        /// </summary>
        static AddressPage Page(IKyoceraBrowser browser, string origin, int expected)
        {
            string raw = Wait(browser, origin,
                ReadPage + "return ("
                + expected + "===0||meta.Page==="
                + expected + ")?JSON.stringify(meta):'';",
                "주소장 목록을 읽지 못했어요. 저장하지 않았습니다.");
            AddressPage page = new JavaScriptSerializer().Deserialize<AddressPage>(raw);
            ValidatePage(page);
            return page;
        }
        /// <summary>
        /// Reloads the list frame with arg1 set to the page, arg2 to 0 and arg3 cleared. It does
        /// not wait; the next Page call waits for the new page.
        /// </summary>
        static void GoPage(IKyoceraBrowser browser, string origin, int number)
        {
            browser.Evaluate(Script(origin,
                "var e=find('[data-bind=\"click: AddrxAdd\"]');if(!e)throw Error('Missing address list');"
                + "var d=e.ownerDocument;var f=d.defaultView.frameElement;if(!f)throw Error('Missing address frame');"
                + "var u=new URL(d.URL);u.searchParams.set('arg1','" + number
                + "');u.searchParams.set('arg2','0');u.searchParams.set('arg3','');"
                + "f.src=u.href;return 'page';"));
        }
        /// <summary>
        /// Searches every page for an exact name match. Total must stay fixed and each page must
        /// start at seen + 1, or the list is treated as changed. Example: with Total 23 and 10 rows
        /// per page, the scan reads 1–10, 11–20 and 21–23, then reaches seen 23 and returns false.
        /// An empty list returns false on the first page.
        /// </summary>
        static bool FindName(IKyoceraBrowser browser, string origin, string name)
        {
            AddressPage first = Page(browser, origin, 0);
            if (first.Page != 1) GoPage(browser, origin, 1);
            int total = -1, seen = 0;
            for (int n = 1; n <= 100; n++)
            {
                AddressPage current = Page(browser, origin, n);
                if (total < 0) total = current.Total;
                if (current.Total != total || (current.Total > 0 && current.First != seen + 1)) throw new InvalidOperationException("주소장이 확인 중 변경됐어요. 저장하지 않았습니다.");
                if (current.Names.Contains(name)) return true;
                seen += current.Names.Count;
                if (seen == total) return false;
                // An empty page before every row has been seen would loop without progress, so it
                // fails instead.
                if (current.Names.Count == 0) throw new InvalidOperationException("주소장 페이지를 확인하지 못했어요.");
                GoPage(browser, origin, n + 1);
            }
            throw new InvalidOperationException("주소장 전체 페이지를 확인하지 못했어요.");
        }
        public static string RegisterSmb(string ip, string name, string english, string host,
            string share, string user, string pass, Action<string> log, bool preferHttps = false)
        {
            Validate(ip, name, english, host, share, user, pass);
            // The browser is disposed when Register returns or throws.
            using (var browser = new KyoceraBrowser(false, log))
                return Register(browser, ip, name, english, host, share, user, pass, log, preferHttps);
        }
        /// <summary>
        /// Returns the model text matched on the device page.
        /// </summary>
        internal static string Register(IKyoceraBrowser browser, string ip, string name,
            string english, string host, string share, string user, string pass,
            Action<string> log, bool preferHttps = false)
        {
            Validate(ip, name, english, host, share, user, pass);
            var js = new JavaScriptSerializer();
            // This is only the starting origin; DeviceOrigin replaces it with the origin actually
            // reached.
            string origin = (preferHttps ? "https://" : "http://") + ip;
            browser.Open(origin + "/");
            origin = DeviceOrigin(browser, ip);
            string model = Wait(browser, origin,
                "return docs.map(function(d){return d.body?d.body.innerText:'';}).join(' ').match(/ECOSYS\\s+(?:M6630cidn|MA3500cifx)\\b/i)?.[0]||'';",
                "교세라 M6630 / MA3500cifx 화면을 확인하지 못했어요. IP와 웹 접속 상태를 확인해 주세요.");
            // Clicks the last visible submenu item if one exists. If only the parent menu item is
            // visible, it clicks that and reports 'expand', and the second Wait below then clicks
            // the submenu.
            const string clickAddress =
                "for(var i=0;i<docs.length;i++){var nodes=Array.from(docs[i].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='본체 주소장';});if(nodes.length){nodes[nodes.length-1].click();return 'open';}}\r\n"
                + "for(var j=0;j<docs.length;j++){var ns=Array.from(docs[j].querySelectorAll('div,span,a')).filter(function(e){return visible(e)&&e.textContent.trim()==='주소장';});if(ns.length){ns[ns.length-1].click();return 'expand';}}return '';";
            string mode = Wait(browser, origin, clickAddress, "주소장 메뉴를 찾지 못했어요.");
            if (mode == "expand") Wait(browser, origin, clickAddress, "본체 주소장 메뉴를 찾지 못했어요.");
            Wait(browser, origin, "return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';",
                "교세라 주소장을 읽지 못했어요. 장비의 주소장 접근 권한을 확인해 주세요.");
            log("교세라 본체 주소장 접속. 관리자 로그인 없이 신규 등록을 진행합니다.");
            string nameLiteral = js.Serialize(name);
            // Checks for a duplicate before any form opens, so nothing is filled when the name
            // exists.
            if (FindName(browser, origin, name)) throw new InvalidOperationException("같은 주소록 이름이 이미 있어요. 기존 주소를 확인하거나 다른 이름을 입력해 주세요.");
            ClickNavigation(browser, origin, "find('[data-bind=\"click: AddrxAdd\"]')",
                "find('[data-bind=\"click: AddrxAdd\"]').click();return 'new';");
            // A short wait of 25 tries, about 5 seconds, leaves time for one retry click.
            string number = TryWait(browser, origin, NewForm, 25);
            if (number.Length == 0)
            {
                string frame = "";
                try { frame = browser.Evaluate(Script(origin, ContactState)); }
                catch (InvalidOperationException) { }
                if (frame == "not-opened")
                {
                    log("교세라 신규 창이 열리지 않아 [추가]를 한 번 더 누릅니다.");
                    // Clicks Add again only if no new-contact iframe exists at all, even a hidden
                    // one, so a second form is not opened.
                    browser.Evaluate(Script(origin,
                        "if(docs.some(function(d){return Array.from(d.querySelectorAll('iframe')).some(function(f){return /AddrBook_Addr_NewCntct_Prpty\\.htm/i.test(f.getAttribute('src')||'');});}))return 'exists';"
                        + "var e=find('[data-bind=\"click: AddrxAdd\"]');if(!e)throw Error('Missing add');e.click();return 'new';"));
                }
            }
            try
            {
                if (number.Length == 0)
                    number = Wait(browser, origin, NewForm,
                        "신규 개인 주소 양식을 찾지 못했어요. 저장하지 않았습니다.");
            }
            catch (InvalidOperationException)
            {
                try
                {
                    log("교세라 신규 양식 진단: " + browser.Evaluate(Script(origin,
                        "return JSON.stringify({docs:docs.map(function(d){var u=new URL(d.URL);return {page:u.pathname,mode:u.searchParams.get('arg4'),ready:d.readyState,number:!!d.querySelector('input[name=arg06_sID]'),name:!!d.querySelector('input[name=arg07_Name]')};}),frames:docs.flatMap(function(d){return Array.from(d.querySelectorAll('iframe'));}).map(function(f){var s=f.getAttribute('src')||'';return {src:s.split('?')[0],mode:(s.match(/[?&]arg4=([^&]*)/)||[])[1]||null,shown:visible(f)};})});")));
                }
                catch { }
                string frame = "";
                try
                {
                    frame = browser.Evaluate(Script(origin, ContactState));
                    log("교세라 신규 창 상태: " + frame);
                }
                catch { }
                if (frame == "blank") throw new InvalidOperationException("복합기 신규 입력 창이 빈 화면으로 멈췄어요. 비밀번호를 입력하거나 저장하지 않았습니다. 장비 웹 화면의 접속 상태를 확인해 주세요.");
                if (frame == "server-error") throw new InvalidOperationException("복합기가 신규 입력 화면에서 서버 오류(500)를 반환했어요. 저장하지 않았습니다.");
                throw;
            }
            int sid;
            // The form's number must parse to 1–250 before any value is entered.
            if (!int.TryParse(number, out sid) || sid < 1 || sid > 250)
                throw new InvalidOperationException("사용 가능한 주소 번호를 확인하지 못했어요.");
            // Keys are the form's input names; arg38 is set to 445.
            Dictionary<string, string> values = new Dictionary<string, string> {
                { "arg07_Name", name }, { "arg25_furi", english }, { "arg09_SMBAddress", host }, { "arg38", "445" },
                { "arg10_SMBPathName", share }, { "arg11_SMBLoginName", user }, { "SMBPassword", pass } };
            string literal = js.Serialize(values);
            browser.Evaluate(Script(origin, "var values=" + literal
                + ";Object.keys(values).forEach(function(k){put(find('input[name=\"'+k+'\"]'),values[k]);});return 'filled';"));
            // Besides matching every filled value, this requires the email, FTP and fax inputs to
            // exist and be empty before submitting.
            string verified = browser.Evaluate(Script(origin, "var values=" + literal
                + ";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})"
                + "&&['arg08_Email','arg13_FTPAddress','arg17_FAXNumber'].every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value==='';})?'ok':'';"));
            if (verified != "ok") throw new InvalidOperationException("입력값을 확인하지 못해서 제출하지 않았어요.");
            log("교세라 신규 주소 " + number + ": 이름·영문 이름·PC·공유폴더 확인. 제출합니다.");
            try
            {
                // The click is deferred with setTimeout so the evaluation returns before the page
                // navigates. A failure is only logged, and the form is never submitted a second
                // time.
                browser.Evaluate(Script(origin,
                    "var e=find('input[name=submit001]');if(!visible(e)||e.disabled)throw Error('Missing submit');"
                    + "setTimeout(function(){e.click();},0);return 'submitted';"));
            }
            catch (Exception) { log("제출 응답을 확인하지 못해 주소장을 다시 읽습니다. 중복 제출하지 않습니다."); }
            // Any failure while confirming becomes one message saying nothing was resubmitted, so
            // the caller does not retry blindly.
            try
            {
                Wait(browser, origin, ContactClosed,
                    "저장 양식이 닫히지 않았어요. 복합기 주소장을 확인해 주세요.");
                Wait(browser, origin, "return find('[data-bind=\"click: AddrxAdd\"]')?'list':'';",
                    "저장 확인 대기 시간 초과");
                bool found = false;
                // Rescans the whole list up to 40 times, 250 ms apart, until the new name appears.
                for (int r = 0; r < 40; r++)
                {
                    if (FindName(browser, origin, name)) { found = true; break; }
                    Thread.Sleep(250);
                }
                if (!found) throw new InvalidOperationException("저장한 이름을 찾지 못했어요.");
                ClickNavigation(browser, origin, "link(" + nameLiteral + ")",
                    "link(" + nameLiteral + ").click();return 'detail';");
                Wait(browser, origin, "var e=find('input[name=arg07_Name]');return e&&e.value==="
                    + nameLiteral + "?'detail':'';", "저장 상세 정보 대기 시간 초과");
                // The read-back omits the password and adds the assigned number, then compares
                // every remaining field in the detail view.
                values.Remove("SMBPassword");
                values.Add("arg06_sID", number);
                literal = js.Serialize(values);
                string saved = browser.Evaluate(Script(origin, "var values=" + literal
                        + ";return Object.keys(values).every(function(k){var e=find('input[name=\"'+k+'\"]');return e&&e.value===values[k];})?'ok':'';"));
                if (saved != "ok") throw new InvalidOperationException("등록값 불일치");
            }
            catch (Exception)
            {
                throw new InvalidOperationException("저장된 등록값을 확인하지 못했어요. 중복 등록을 막기 위해 다시 제출하지 않았습니다. 복합기 주소장에서 [" + name + "]을 확인해 주세요.");
            }
            log("교세라 주소 " + number + " 저장 및 이름·영문 이름·PC·폴더·계정 확인 완료. 실제 스캔은 복합기에서 확인해 주세요.");
            return model;
        }
        /// <summary>
        /// Holds the JSON meta from the list page; the property names match its keys so
        /// JavaScriptSerializer can fill them.
        /// </summary>
        internal sealed class AddressPage
        {
            public int Page { get; set; }
            public int First { get; set; }
            public int Last { get; set; }
            public int Total { get; set; }
            public List<string> Names { get; set; }
        }
    }
}
