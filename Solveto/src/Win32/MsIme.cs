using System.Runtime.InteropServices;
using System;

namespace Solveto.Win32 {
	/// <summary>
	/// Reaches the Japanese IME through its COM ProgID. The type lookup is cached.
	/// </summary>
	internal class MsIme {
        public const string MsImeJapanProgId="MSIME.Japan";
        public const string MsImeJapan6ProgId="MSIME.Japan.6";
        public const string MsImeJapan8ProgId="MSIME.Japan.8";
        public const string MsImeJapan9ProgId="MSIME.Japan.9";
        public const string MsImeJapanGuid="AF9EE286-8CD3-445E-8842-433E5C460775";

        private static System.Type _type;
        /// <summary>
        /// Double-checked lock. GetTypeFromProgID returns null when the ProgID is not registered,
        /// and null is never cached, so the lookup is retried on each later call.
        /// </summary>
        private static System.Type GetComType() {
            System.Type type=_type;
            if(type==null) {
                lock(typeof(MsIme)) {
                    if((type=_type)==null) {
                        _type=type=System.Type.GetTypeFromProgID(MsImeJapanProgId);
                    }
                }
            }
            return type;
        }
        /// <summary>
        /// Throws NotSupportedException when the ProgID is not registered. Each call creates a new
        /// instance.
        /// </summary>
        public static object CreateInstance() {
            System.Type type=GetComType();
            if(type==null) {
                throw new System.NotSupportedException();
            }
            return Activator.CreateInstance(type);
        }

		internal enum HRESULT {
			E_NOCAND		=48,
			E_NOTENOUGH_BUFFER=49,
			E_NOTENOUGH_WDD	=50,
			E_LARGEINPUT	=51,
		}

        [Flags]
        internal enum Mode {
            /// <summary>
            /// HiraganaOut is also 0, so a bit test for it is always false. It is the output when
            /// no other script flag is set.
            /// </summary>
            None											= 0,
            MonoRuby										= 0x00000002,		// モノルビ（文節単位のルビ）
            NoPruning										= 0x00000004,		// 刈り込み対象を含める（人名、地名など）
            KatakanaOut										= 0x00000008,		// 出力候補を全てカタカナにする
            HiraganaOut										= 0x00000000,		// 出力候補を全てひらがなにする
            HalfWidthOut									= 0x00000010,		// 出力候補を全て半角にする
            FullWidthOut									= 0x00000020,		// 出力候補を全て全角にする
            PreConvert                                      = 0x00000200,
            Radical											= 0x00000400,		// 入力文字が部首
            UnknownReading									= 0x00000800,		// 読みが不明な文字が含まれる

            MergeSameCandidate								= 0x00001000,		// Merge duplicated candidate
            Roman											= 0x00002000,		// Phonetic conversion only
            BestFirst										= 0x00004000,
            UseNoRevWords									= 0x00008000,

            NoneMode										= 0x01000000,		// 活用文字変換使用禁止
            PluralClauseMode								= 0x02000000,		// AutomaticModeで講演単位の変換を行えなかった場合に講演単位に変換をブレイクダウン
            SingleConvertMode								= 0x04000000,		// モードレス変換
            AutomaticMode									= 0x08000000,		// 唯一の候補の場合はそのままのモードで再変換
            PhrasePredictMode								= 0x10000000,
            ConversationMode								= 0x20000000,		// 会話文変換
            NameMode										= 0x10000000,		// 名前変換
            RemoveInvisibleChar								= 0x40000000,		// Invisible文字削除
		}

		/// IMECONV_*
		internal enum Request {
            Convert											= 0x00010000,		// 入力文字列を変換する
            ReConvert                                       = 0x00020000,		// 選択範囲を再変換する
            ReverseConvert                                  = 0x00030000,		// 文字列の反変換
        }

		/// _WDD_*
		[Flags]
		public enum WDDFlags : ushort {
            Phrase											= 0x0001,			// 連文節
            AutoCorrect 									= 0x0002,			// 文字列自動変換
            NumericPrefix									= 0x0004,			// 数字プレフィックス
            UserRegistered									= 0x0008,			// ユーザー登録語
            Unknown											= 0x0010,			// 読み不明、出力はダミー
            RecentUsed										= 0x0020,			// 最近使った語
		}

		/// PART_OF_SPEECH_JAPAN_*
		[Flags]
        public enum PartOfSpeechFlags : ulong {
            Noun											= 0x00000001,       // 名詞
            Verb											= 0x00000002,                        // 動詞
            Adjective										= 0x00000004,                        // 形容詞
            AdjectiveVerb									= 0x00000008,                 // 形容動詞
            AdVerb											= 0x00000010,                        // 副詞
            AdNoun											= 0x00000020,                        // 連体詞
            Conjunction										= 0x00000040,                       // 接続詞
            Interjection									= 0x00000080,                      // 感嘆詞
            Independent										= 0x000000ff,                          // 自立語
            InflectionalSuffix								= 0x00000100,                  // 活用接尾辞
            Prefix											= 0x00000200,                          // 接頭辞
            Suffix											= 0x00000400,                          // 接尾辞
            Affix											= 0x00000600,                            // 付属語
            TanKanji										= 0x00000800,                        // 単漢字
            Idioms											= 0x00001000,                            // 連語
            Symbols											= 0x00002000,                           // 記号
            Particle										= 0x00004000,                          // 助詞
            AuxiliaryVerb									= 0x00008000,                 // 助動詞
            SubVerb											= 0x00010000,                          // 副動詞
            Dependent										= 0x0001c000,                          // 従属語
            All												= 0x0001ffff,                              // 全部
			None			= 0,
        }
		// Japanese version of PART_OF_SPEECH_JAPAN_* values.
        public enum PartOfSpeechJapan : short {
			MeishiFutsu										= 100,			// ni 名詞 一般
			MeishiSahen										= 101,			// mo 名詞 変化サ行
			MeishiZahen										= 102,			// mo 名詞 変化ザ行(サ行からの変化語)
			MeishiKeiyoudoushi								= 103,			// 名詞 形容動詞
			HukusuuMeishi									= 104,			// 名詞 複数
			MeisaKeidou										= 105,			// ni 名詞 連語(接頭語＋名詞など)
			Jinmei											= 106,			// ni 固有名詞 人名			
			JinmeiSei										= 107,			// ni 固有名詞 人名 姓, 西暦
			JinmeiMei										= 108,			// ni 固有名詞 人名 名
			Chimei											= 109,			// ni 固有名詞 地名
			ChimeiKuni										= 110,			// ni 固有名詞 地名 国名	
			ChimeiKen										= 111,			// ni 固有名詞 地名 県名
			ChimeiGun										= 112,			// ni 固有名詞 地名 郡名
			ChimeiKu										= 113,			// ni 固有名詞 地名 区名
			ChimeiShi										= 114,			// ni 固有名詞 地名 市名
			ChimeiMachi										= 115,			// ni 固有名詞 地名 町名
			ChimeiMura										= 116,			// ni 固有名詞 地名 村名
			ChimeiEki										= 117,			// ni 固有名詞 地名 駅名
			Sonota											= 118,			// ni 固有名詞 その他
			Shamei											= 119,			// ni 固有名詞 社名
			Soshiki											= 120,			// ni 固有名詞 組織
			Kenchiku										= 121,			// ni 固有名詞 建築物
			Buppin											= 122,			// ni 固有名詞 物品職名
			Daimeishi										= 123,			// ni 代名詞
			DaimeishiNinshou								= 124,			// ni 人称代名詞
			DaimeishiShiji									= 125,			// ni 指示代名詞
			Kazu											= 126,			// ni 数詞
			KazuSuryou										= 127,			// ni 数量詞(上との組み合わせは無いはず)
			KazuSushi										= 128,			// ni 数詞数字						
			Katsuyou5danAwa									= 200,			// mo 五段 ア行(ファ,ウァは別)
			Katsuyou5danKa									= 201,			// mo 五段 カ行
			Katsuyou5danGa									= 202,			// mo 五段 ガ行
			Katsuyou5danSa									= 203,			// mo 五段 サ行
			Katsuyou5danTa									= 204,			// mo 五段 タ行
			Katsuyou5danNa									= 205,			// mo 五段 ナ行
			Katsuyou5danBa									= 206,			// mo 五段 バ行
			Katsuyou5danMa									= 207,			// mo 五段 マ行
			Katsuyou5danRa									= 208,			// mo 五段 ラ行
			Katsuyou5danAwauon								= 209,			// mo 五段 ワ行ウ音便形
			Katsuyou5danKasokuon							= 210,			// mo 五段 カ行促音便形
			Katsuyou5danRahen								= 211,			// mo 五段 ラ行 特殊(タラ,タル)
			Katsuyou4danHa									= 212,			// mo 四段 バ行(下二段化可)
			Katsuyou1dan									= 213,			// mo 一段
			TokushuKahen									= 214,			// mo 特殊 カ変
			TokushuSahenSuru								= 215,			// mo 特殊 サ変 スル
			TokushuSahen									= 216,			// mo 特殊 サ変
			TokushuZahen									= 217,			// mo 特殊 ザ変
			TokushuHahen									= 218,			// mo 特殊 ハ変
			KuruKi											= 219,			// mo 連語「来る」未然形
			KuruKita										= 220,			// mo 連語「来る」連用形ー過去形
			KuruKitara										= 221,			// mo 連語「来る」仮定形
			KuruKitari										= 222,			// mo 連語「来る」連用形ー過去形助動詞接続
			KuruKitarou										= 223,			// mo 連語「来る」終止形ー過去形
			KuruKite										= 224,			// mo 連語「来る」連用-テ形
			KuruKureba										= 225,			// mo 連語「くる」音便形仮定形
			KuruKo											= 226,			// mo 連語「くる」未然形
			KuruKoi											= 227,			// mo 連語「くる」命令形
			KuruKoyou										= 228,			// mo 連語「くる」連用形
			SuruSa											= 229,			// mo 連語「する」未然形
			SuruSi											= 230,			// mo 連語「する」連用形
			SuruSita										= 231,			// mo 連語「する」連用形ー過去形
			SuruSitara										= 232,			// mo 連語「する」仮定形
			SuruSitari										= 233,			// mo 連語「する」連用形ー過去形助動詞接続
			SuruSitarou										= 234,			// mo 連語「する」終止形ー過去形
			SuruSite										= 235,			// mo 連語「する」
			SuruSiyou										= 236,			// mo 連語「する」連用形
			SuruSureba										= 237,			// mo 連語「する」仮定形
			SuruSe											= 238,			// mo 連語「する」命令形
			SuruSeyo										= 239,			// mo 連語「する」命令形
			Keiyou											= 300,			// mo 形容詞
			KeiyouGaru										= 301,			// mo 形容詞 「ガル」
			KeiyouGe										= 302,			// mo 形容詞 「ゲ」
			KeiyouMe										= 303,			// mo 形容詞 「メ」
			KeiyouYuu										= 304,			// mo 形容詞 「ユウ」
			KeiyouU											= 305,			// mo 形容詞 「ウ」
			Keidou											= 400,			// mo 形容動詞
			KeidouTaru										= 402,			// mo 形動 タル等
			KeidouGaru										= 403,			// mo 形動 ガル等
			Fukushi											= 500,			// mo 副詞
			FukushiSahen									= 501,			// mo 副Ｄ サ変可
			FukushiNi										= 502,			// mo 副Ｆ ニ
			FukushiNano										= 503,			// mo 副Ｆ ナノ(ナンノとは別)
			FukushiDa										= 504,			// mo 副Ｆ ダ
			FukushiTo										= 505,			// mo 副Ｆ ト
			FukushiTosuru									= 506,			// mo 副Ｆ トスル
			Rentaishi										= 600,			// mo 連体詞
			RentaishiShiji									= 601,			// mo 連体詞指示
			Setuzokushi										= 650,			// mo 接続詞
			Kandoushi										= 670,			// mo 感動詞
			Settou											= 700,			// mo 接頭語
			SettouKazu										= 701,			// mo 接頭語
			SettouSai										= 702,			// mo 接頭語 「再」
			SettouFuku										= 703,			// mo 接頭語 「副」
			SettouMi										= 704,			// mo 接頭語 「未」
			SettouDaishou									= 705,			// mo 接頭語 「第」
			SettouKoutei									= 706,			// mo 接頭語 「小」「肯定名詞等」
			SettouChoutan									= 707,			// mo 接頭語 「超」「短」
			SettouShinkyuu									= 708,			// mo 接頭語 「新」「旧」
			SettouJinmei									= 709,			// mo 固有名:人名+接尾語
			SettouChimei									= 710,			// mo 固有名:地名+接尾語
			SettouSonota									= 711,			// mo 接頭語 「社」語幹等
			SettouJosushi									= 712,			// mo 接頭語 助数詞		
			SettouTeineiO									= 713,			// mo 接頭語 「お」
			SettouTeineiGo									= 714,			// mo 接頭語 「ご」
			SettouTeineiOn									= 715,			// mo 接頭語 「御」
			Setsubi											= 800,			// mo 接尾語 一般
			SetsubiTeki										= 801,			// mo 接尾語 「的」
			SetsubiSei										= 802,			// mo 接尾語 「性」
			SetsubiKa										= 803,			// mo 接尾語 「化」
			SetsubiChu										= 804,			// mo 接尾語 「中」
			SetsubiFu										= 805,			// mo 接尾語 「風」
			SetsubiRyu										= 806,			// mo 接尾語 「流」
			SetsubiYou										= 807,			// mo 接尾語 「用」
			SetsubiKata										= 808,			// mo 接尾語 「方」
			SetsubiMeishiRendaku							= 809,			// mo 接尾語 名詞性名詞助数詞
			SetsubiJinmei									= 810,			// mo 接尾語 名詞性名詞接続洩れ
			SetsubiChimei									= 811,			// mo 接尾語 地名
			SetsubiKuni										= 812,			// mo 接尾語 国名
			SetsubiKen										= 813,			// mo 接尾語 県名
			SetsubiGun										= 814,			// mo 接尾語 郡名
			SetsubiKu										= 815,			// mo 接尾語 区名
			SetsubiShi										= 816,			// mo 接尾語 市名
			SetsubiMachi									= 817,			// mo 接尾語 町名
			SetsubiChou										= 818,			// mo 接尾語 町名
			SetsubiMura										= 819,			// mo 接尾語 村名
			SetsubiSon										= 820,			// mo 接尾語 村名
			SetsubiEki										= 821,			// mo 接尾語 駅名
			SetsubiSonota									= 822,			// mo 接尾語 その他
			SetsubiShamei									= 823,			// mo 接尾語 社名
			SetsubiSoshiki									= 824,			// mo 接尾語 組織
			SetsubiKenchiku									= 825,			// mo 接尾語 建築物
			RenyouSetsubi									= 826,			// mo 接尾語 名詞性述語連用形
			SetsubiJosushi									= 827,			// mo 接尾語 助数詞
			SetsubiJosushiPlus								= 828,			// mo 接尾語 助数詞+（1,000と万以上）
			SetsubiTeinei									= 831,			// mo 接尾語 丁寧語
			SetsubiSan										= 832,			// mo 接尾語 さん
			SetsubiKun										= 833,			// mo 接尾語 くん
			SetsubiSama										= 834,			// mo 接尾語 さま
			SetsubiDono										= 835,			// mo 接尾語 殿
			SetsubiFukusuu									= 836,			// mo 接尾語 複数
			SetsubiTachi									= 837,			// mo 接尾語 たち
			SetsubiRa										= 838,			// mo 接尾語 ら
			TanKanji										= 900,			// mo 単漢字
			KanKanjiKao										= 901,			// mo 感嘆詞 顔文字
			Kanyouku										= 902,			// mo 冠用語
			Dokuritsugo										= 903,			// mo 独立語
			Futeigo											= 904,			// mo 不定語
			Kigou											= 905,			// mo 記号
			Eiji											= 906,			// mo 欧文
			Kuten											= 907,			// mo 句点（。．）
			Touten											= 908,			// mo 読点（,、）
			Kanji											= 909,			// mo 漢字
			OpenBrace										= 910,			// mo （開き括弧類）
			CloseBrace										= 911,			// mo （閉じ括弧類）
			Yokusei											= 912,			// mo 抑制
			Undefined										= 0,
		}

		/// MORRSLT structure.
		[StructLayout(LayoutKind.Sequential, Pack=2)]
		internal struct MORRSLT {
			public uint		dwSize;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string	pwchOutput;
			public ushort	cchOutput;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string	pwchRead;
			public ushort	cchRead;
			public nint	   pchInputPos;
			public nint	   pchOutputIdxWDD;
			public nint	   pchReadIdxWDD;
			public nint	   paMonoRubyPos;
			public nint	   pWDD;
			public int		cWDD;
			public nint	   pPrivate;
			//------
			public static MORRSLT FromPointer(nint resultPtr) {
				return (MORRSLT)Marshal.PtrToStructure(resultPtr, typeof(MORRSLT));
			}
			/// <summary>
			/// Walks cWDD consecutive records, one Marshal.SizeOf(WDD) apart. On 64-bit the size is
			/// 24 bytes, so the third record sits at pWDD+48. A cWDD of 0 gives an empty array. A
			/// negative cWDD throws OverflowException.
			/// </summary>
			public WDD[] GetWDD() {
				int cWDD=this.cWDD;
				WDD[] rslt=new WDD[cWDD];
				nint wddPtr=this.pWDD;
				int size=Marshal.SizeOf(typeof(WDD));
				for(int i=0; i<cWDD; i++) {
					ref WDD wdd = ref rslt[i];
					wdd=(WDD)Marshal.PtrToStructure(wddPtr, typeof(WDD));
					// Address arithmetic is done in 64 bits.
					wddPtr=new IntPtr(((IntPtr)wddPtr).ToInt64()+size);
				}
				return rslt;
			}
			/// <summary>
			/// Maps each reading character to its input index. The count comes from the marshalled
			/// pwchRead length, so pchInputPos must hold at least that many 16-bit entries.
			/// </summary>
			public int[] GetIndexFromReadingToInput() {
				int cch=this.pwchRead.Length;
				int[]rslt=new int[cch];
				for(int i=0; i<cch; i++) {
					rslt[i]=Marshal.ReadInt16(this.pchInputPos, i*2);
				}
				return rslt;
			}
		}

		/// WDD structure.
		[StructLayout(LayoutKind.Sequential, Pack=2)]
		internal struct WDD {
            public short wDispPos;
            public short wReadPos;
            public short cchDisp;
            public short cchRead;
            public int   nReserve;
            public PartOfSpeechJapan nPos;
            public WDDFlags Flags;
            public nint		pReserved;
			//------------------
			public int GetInputIndex(int[] readingToInput) {
				return readingToInput[wReadPos];
			}
			public string GetInputText(string text, int[] readingToInput) {
				return GetInputText(text, GetInputIndex(readingToInput), readingToInput);
			}
			/// <summary>
			/// The input span runs from ich up to the input index of the first reading character
			/// after this word. With readingToInput {0,0,1,2}, wReadPos 0 and cchRead 2, the next
			/// index is 2, which maps to 1, giving Substring(ich,1-ich). The last word has no next
			/// reading character and takes the rest of the text.
			/// </summary>
			public string GetInputText(string text, int ich, int[] readingToInput) {
				int indexOfNextReading=wReadPos+cchRead;
				if(indexOfNextReading>=readingToInput.Length) {
					return text.Substring(ich);
				}
				int nextIch=readingToInput[indexOfNextReading];
				return text.Substring(ich, nextIch-ich);
			}
			/// <summary>
			/// text must be the string that wDispPos refers to. Out-of-range positions throw
			/// ArgumentOutOfRangeException.
			/// </summary>
			public string GetResultText(string text) {
				return text.Substring(wDispPos, cchDisp);
			}
			/// <summary>
			/// text must be the reading string that wReadPos refers to.
			/// </summary>
			public string GetReadingText(string text) {
				return text.Substring(wReadPos, cchRead);
			}
		}
    }
}
