/*
 * Declares plain data records nested in FrontendAPI; they have no methods or shared state. Most
 * come in pairs: an item struct (news entry, notification, system notification, gallery link,
 * account-history row) and an answer struct that wraps a list of those items with a status string
 * and, in all but one, a game string. The other structs each hold one flat record: download
 * progress, a folder path with a status, the current server, and saved credentials.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows.Forms;

using RestSharp.Extensions;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Ionic.Zlib;

namespace JaldeNia
{
    /// <summary>
    /// FrontendAPI holds only nested types, so code elsewhere names them as FrontendAPI.news,
    /// FrontendAPI.gallery_answer and so on.
    /// </summary>
    public class FrontendAPI
    {
        /// <summary>
        /// Every struct here uses this same attribute pair. Sequential layout keeps fields in
        /// declaration order, and CharSet.Unicode marks strings as UTF-16 when marshaled, so
        /// reordering or inserting fields changes that layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct news
        {
            public string title;
            public string content_html;
            public string size;
            public string link;
            public string banner;
            public string unique_id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct news_answer_answer
        {
            public string status;
            public string game;
            /// <summary>
            /// List is a reference type, so in default(news_answer_answer) this field is null
            /// rather than an empty list; code reading it must allow for null. The same holds for
            /// the list field of each answer struct below.
            /// </summary>
            public List<news> all_news;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct notify
        {
            public string title;
            public string content_html;
            public string date;
            public string url;
            public string status;
            public string unique_id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct notification_answer
        {
            public string status;
            public string game;
            public List<notify> all_notifications;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct system_notify
        {
            public string title;
            public string content_html;
            public string date_start;
            public string date_end;
            public string unique_id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct system_notification_answer
        {
            public string status;
            public string game;
            public List<system_notify> all_system_notifications;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct gallery_item
        {
            public string link;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct gallery_answer
        {
            public string status;
            public string game;
            public List<gallery_item> gallery;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct  get_game_load_percent
        {
            public double percent;
            /// <summary>
            /// The byte counts are 64-bit, so totals above Int32.MaxValue (about 2.1 billion bytes)
            /// still fit without overflow.
            /// </summary>
            public Int64 bytes_downloaded;
            public Int64 bytes_total;
            /// <summary>
            /// files_left is unsigned, so it cannot hold a negative count; subtracting below zero
            /// wraps around unless done in a checked context.
            /// </summary>
            public uint files_left;
            public string current_file_unpacked;
            public double speed;
            public string time_left;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct set_folder_patch
        {
            public string current_path;
            public string status;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct get_current_server
        {
            public string id;
            public string name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct saved_credentials
        {
            public string email;
            public string password;
            public string server_answer;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct game_account_history
        {
            public string game_account;
            /// <summary>
            /// count is a plain int, and default(game_account_history) gives zero.
            /// </summary>
            public int count;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct game_account_history_answer
        {
            public string status;
            public string game;
            public List<game_account_history> game_account_history;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct maccount_history
        {
            public string maccount;
            public string password;
            public int count;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct maccounts_history_answer
        {
            public string status;
            /// <summary>
            /// Unlike the other answer structs, this one has no game field, only a status and the
            /// list.
            /// </summary>
            public List<maccount_history> maccount_history;
        }
    }
}
