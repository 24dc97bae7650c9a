namespace JaldeNia
{
    // a game file as the server lists it, to be downloaded
    public struct game_file_data_from_server
    {
        public string type;
        public string server_name;
        public string local_name;
        public string crc;
        public string crc_zip;
        public string is_force;
        public string file_time_last_writed;
        public long size;
        public long zip_size;
        public long already_downloaded;
        public long prev_downloaded;
        public int is_important;
    }
}
