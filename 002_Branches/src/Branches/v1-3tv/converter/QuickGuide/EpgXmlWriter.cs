using System;
using System.Data;
using System.Text;
using System.IO;
using System.Collections;

namespace QuickGuide
{
	/// <summary>
	/// Writes the EPG XML guide file from XMLTV data.
	/// </summary>
	public class EpgXmlWriter
	{
		private int MovieCat;
		private string NoDataTitle = System.Configuration.ConfigurationManager.AppSettings.Get("NoDataTitle");
		private string NoDataDescription = System.Configuration.ConfigurationManager.AppSettings.Get("NoDataDescription");
		/// <summary>
		/// int.Parse runs at construction, so a missing or non-numeric NoDataProgramID makes the
		/// constructor throw.
		/// </summary>
		private int NoDataProgramID = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("NoDataProgramID"));
		private System.Collections.Hashtable ChannelScheduleMapManager = new System.Collections.Hashtable();
		private System.Collections.SortedList Categories = new SortedList(new System.Collections.CaseInsensitiveComparer());
		private System.Collections.SortedList Ratings = new SortedList(new System.Collections.CaseInsensitiveComparer());
		private System.Collections.SortedList RatingMappings = new SortedList(new System.Collections.CaseInsensitiveComparer());
		private System.Collections.SortedList ProgramAttributes = new SortedList(new System.Collections.CaseInsensitiveComparer());
		private System.Collections.SortedList ScheduleAttributes = new SortedList(new System.Collections.CaseInsensitiveComparer());
		private string basedir = "";

		public EpgXmlWriter(string partslocation)
		{
			if (partslocation != null && partslocation.Length > 0)
			{
				basedir = partslocation;
				// Part files are opened as basedir plus a file name, so a trailing backslash is
				// required. An empty basedir resolves them against the working directory.
				if (!basedir.EndsWith("\\"))
					basedir = basedir + "\\";
			}
		}
		public bool Create(System.Data.DataSet XMLTV, System.Data.DataSet Channels, string filename)
		{
			
			//First load in ProgramAttributes, ScheduleAttributes, and Ratings Attributes
			//load CATEGORIES so we know what id to use for each category
			// Nested categories use the parent child notation


			// xmlString is all getting stored in RAM.  Since we do not have huge files, this
			//			should be okay.  But if it is not, then you will have to stream this
			//			data to the file during the create process and not store it in an
			//			xmlstring variable.
			
			//Find the program start date.
			object start = DBNull.Value;

			// Ascending sort puts DBNull starts first. The loop walks forward to the earliest
			// non-null start, and returns false at 58 when every row is null.
			for(int x=0;start == DBNull.Value && x<XMLTV.Tables["Programme"].DefaultView.Count;x++)
			{
				XMLTV.Tables["Programme"].DefaultView.Sort = "start ASC";
				start = XMLTV.Tables["Programme"].DefaultView[x]["start"];
			}

			if(start==DBNull.Value)
				return false;

			DateTime startDate = this.XMLTVDate(start.ToString());

			// Descending stop sort makes row 0 the latest stop, which becomes the guide's end.
			XMLTV.Tables["Programme"].DefaultView.Sort = "stop DESC";
			DateTime endDate = this.XMLTVDate(XMLTV.Tables["Programme"].DefaultView[0]["stop"].ToString());
			
			string start_str = startDate.ToString("s");
			string stop_str = endDate.ToString("s");

			// Order matters here. Rating mappings, tune requests (which fill
			// ChannelScheduleMapManager), categories (which set MovieCat) and the attribute tables
			// must all load before GetProgramsAndSchedule reads them.
			LoadRatingMapping();

			StringBuilder xmlString = new StringBuilder(80);
			xmlString.Append(this.GetHeader(start_str, stop_str));
			// The same sorted, filtered view goes to GetTuneRequests and GetProgramsAndSchedule.
			// ServiceChannelOffset is therefore a row position in this view.
			Channels.Tables["Channel"].DefaultView.Sort = "ChannelID ASC";
			Channels.Tables["Channel"].DefaultView.RowFilter="virtualchannel <> '0'";
			xmlString.Append(this.GetTuneRequests(Channels.Tables["Channel"].DefaultView));
			xmlString.Append(this.GetCategories());
			xmlString.Append(this.GetProgramAttributes());
			xmlString.Append(this.GetProgramRatingAttributes());
			xmlString.Append(this.GetScheduleEntryAttributes());
			xmlString.Append(this.GetProgramsAndSchedule(start_str , stop_str , XMLTV.Tables["Programme"].DefaultView, Channels.Tables["Channel"].DefaultView, XMLTV));
			xmlString.Append(this.GetFooter());
			//output the guide.

			StreamWriter SW;
			SW = File.CreateText(filename);
			SW.Write(xmlString);
			SW.Flush();
			SW.Close();
			return true;
		}
		private string MaxStr(string s, int maxlength)
		{
			if (s.Length > maxlength) {
				// The result stays within maxlength, e.g. 252 characters plus "..." for 255.
				// maxlength must be at least 3.
				return s.Substring(0,maxlength-3) + "...";
			} else 
			{
				return s;
			}
		
		}
		/// <summary>
		/// Converts an XMLTV date into a .net DateTime object
		/// </summary>
		/// <param name="s">XMLTV Date String</param>
		/// <returns></returns>
		private DateTime XMLTVDate(string s)
		{
			DateTime dt;
			// convert the XMLTV date format into something the XML equipped TV can handle
			if (s.Length == 20)
			{
				// UTC w/ seconds and gmt offset
				s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2) + s.Substring(15);
			}
			else if (s.Length == 19)
			{
				// UTC w/ seconds and gmt offset
				s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2) + "+0" + s.Substring(16);
			}
			else if (s.Length == 18)
			{
				// An 18-character string is either seconds plus a UTC or CET suffix, or
				// yyyyMMddHHmm with the offset sign at position 13 and seconds set to 00. Strings
				// of any other shape pass through to Convert.ToDateTime unchanged.
				if (string.Compare(s.Substring(14,4), " UTC", true) == 0)
					s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2) + "+0000";
				else if (string.Compare(s.Substring(14,4), " CET", true) == 0)
					s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2) + "+0100";
				else if (s.IndexOf("+") == 13)
					s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":00" + s.Substring(13);
			} 
			else 
				if (s.Length==14)
			{
				// UTC
				s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
						s.Substring(8,2) + ":" + s.Substring(10,2) + ":" + s.Substring(12,2) + "+0000";
			}
			else if (s.Length==12)
			{
				// UTC
				s = s.Substring(0,4) + "-" + s.Substring(4,2) + "-" + s.Substring(6,2) + " " +
					s.Substring(8,2) + ":" + s.Substring(10,2) + ":00+0000";
			}
			try
			{
				// The parsed time is converted to UTC, so every stamp compared in this class is in
				// UTC.
				dt = System.Convert.ToDateTime(s).ToUniversalTime();
			}
			catch
			{
				Console.WriteLine("\nCould not parse XMLTV Date: '" + s + "'\n");
				// The bad string is logged and the exception rethrown, so one unparseable date
				// aborts the whole guide.
				throw;
			}
			return dt;
		}

		/// <summary>
		/// Load all of the schedule data from the XMTV into a string.
		/// If the file is large, this data will need to be written to disk as it is obtained.
		/// </summary>
		/// <param name="start">Starting Time of all of the data in the Guide</param>
		/// <param name="stop">End Time of all of the data in the guide</param>
		/// <param name="programs">Sorted DataView of programs from the XMLTV file</param>
		/// <param name="channels">Sorted DataView of all of the channels in the guide</param>
		/// <param name="XMLTV">Entire XMLTV DataSet</param>
		/// <returns></returns>
		private string GetProgramsAndSchedule(string start, string stop, DataView programs, DataView channels, DataSet XMLTV)
		{
			ArrayList channelSchedules = new System.Collections.ArrayList();
			SortedList seenCategories = new System.Collections.SortedList(new System.Collections.CaseInsensitiveComparer());
			System.Collections.Specialized.StringDictionary dic = new System.Collections.Specialized.StringDictionary();
			int longProgramsDuration = 0;
			
			bool longProgramsAreMovies = false;
			try { longProgramsAreMovies = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("LongProgramsAreMovies")); }
			catch{}
			
			try { longProgramsDuration = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("LongProgramsDuration")); }
			catch{ longProgramsAreMovies = false;}

			// A zero or unparseable duration turns off long-program movie marking.
			if (longProgramsDuration == 0) {longProgramsAreMovies = false;}


			bool findDupes = false;
			try { findDupes = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("FindDupes")); }
			catch{}

			string dupeMatch = string.Empty;

			try { dupeMatch = System.Configuration.ConfigurationManager.AppSettings.Get("DupeMatch").ToLower(); }
			catch{}
			// Duplicate detection stays off unless DupeMatch names a known mode. A missing setting
			// makes ToLower throw, which leaves dupeMatch empty.
			if (dupeMatch != "episode" && dupeMatch != "sub-title" && dupeMatch != "descriptiononly")
				findDupes = false;


			string[] cc = new string[0];
			try { cc = System.Configuration.ConfigurationManager.AppSettings.Get("CC").Split("|".ToCharArray()); }
			catch{}

			string HDTVelement = string.Empty;
			try { HDTVelement = System.Configuration.ConfigurationManager.AppSettings.Get("HDTVelement"); }
			catch{}
		
			string[] HDTVvalues = new string[0];
			try { HDTVvalues = System.Configuration.ConfigurationManager.AppSettings.Get("HDTV").Split("|".ToCharArray()); }
			catch{}

			string[] WideScreenValues = new string[0];
			try { WideScreenValues = System.Configuration.ConfigurationManager.AppSettings.Get("WideScreen").Split("|".ToCharArray()); }
			catch{}
			
			// This setting is required; bool.Parse throws if it is missing.
			bool markMovies = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("MarkMovies"));

			string[] movieTitlePrefixes = new string[0];
			try { movieTitlePrefixes = System.Configuration.ConfigurationManager.AppSettings.Get("MovieTitlePrefixes").Split("|".ToCharArray()); }
			catch{}
		
			StringBuilder programsString = new StringBuilder(40);

			DateTime lastStopStamp = DateTime.MinValue;

			ChannelScheduleMapping csm;
			object ratingValue;
			int index = 0;
			string index_str;

			// When there are more programme rows than the configured id, it is raised to
			// programs.Count + 10. This changes the field for the rest of this instance.
			if (programs.Count > NoDataProgramID) {NoDataProgramID = programs.Count + 10;}

			//Add on the default program, because each program requires an index and the first program needs to be the Default Program
			programsString.Append("<p i=\"" + NoDataProgramID.ToString() + "\"" + " index=\"" + index.ToString() + "\"" + " d=\"" + NoDataDescription + "\" t=\"" + NoDataTitle + "\"/>");
			// Index 0 is reserved for the default no-data programme, which gap entries reference.
			index++;

			for (int c = 0; c < channels.Count;c++) 
			{
				//For each Channel
				string channelID = channels[c]["ChannelID"].ToString();

				if (channelID.Length > 0 && channelID != "0") 
				{
					// Single quotes are doubled so the channel id can sit inside a quoted DataView
					// filter literal.
					string channelFilterID = channelID.Replace("'", "''");
					// Rows without a stop value are left out of this channel's programmes.
					programs.RowFilter="isnull(stop, '') <> '' and channel = '" + channelFilterID + "'";
					programs.Sort = "start ASC";

					string vc = channels.Table.Select("channelID = '" + channelFilterID + "'", "channelID ASC")[0]["virtualchannel"].ToString();
					csm = (ChannelScheduleMapping)this.ChannelScheduleMapManager[vc];
					csm.Channel_ID = channelID;
					channelSchedules.Add(csm);

					if (programs.Count == 0) 
					{
						//This can happen when there is no data for this channel for the
						//time periods specified.
						csm.startDate = DateTime.Parse(start);
					} 
					else 
					{
						csm.startDate = this.XMLTVDate(programs[0]["start"].ToString());
					}

					//Now we have the XMLTV guide for this channel.  Go through each program 
					//on this channel
					for(int p=0;p<programs.Count;p++) 
					{
						index_str = index.ToString();
						string programID = programs[p]["programme_ID"].ToString();
						string title = ColumnValue(XMLTV, programID, "title", "title_Column");
						bool hasMovieTitlePrefix = false;
						int QS_schedAtr = 0;
						int QS_atr = 0;
						int QS_rating = 0;

                        for (int mtp=0;mtp<movieTitlePrefixes.Length;mtp++) {
							// The comparison is case-insensitive. Each match strips the prefix
							// from the current title, so several prefixes can be removed in list
							// order.
							if (title.Length >= movieTitlePrefixes[mtp].Length && title.Substring(0,movieTitlePrefixes[mtp].Length).ToUpper() == movieTitlePrefixes[mtp].ToUpper()) {
								title = title.Substring(movieTitlePrefixes[mtp].Length).Trim();
								hasMovieTitlePrefix = true;
							}
						}

						// Truncation happens before HTML encoding, so the encoded text can exceed
						// the limit.
						title = System.Web.HttpUtility.HtmlEncode(this.MaxStr(title, 255));
						string desc = System.Web.HttpUtility.HtmlEncode(this.MaxStr(programs[p]["desc"].ToString(), 500));
						string subtitle = System.Web.HttpUtility.HtmlEncode(this.MaxStr(programs[p]["sub-title"].ToString(), 255));

						// The descending System sort decides which episode-num row is used as [0]
						// for episode duplicate matching.
						DataRow[] episodenum_list = XMLTV.Tables["episode-num"].Select("programme_Id = " + programID,"System DESC");

						DateTime startStamp = this.XMLTVDate(programs[p]["start"].ToString());
						DateTime stopStamp = this.XMLTVDate(programs[p]["stop"].ToString());
						if (stopStamp < startStamp) 
						{
							//If the end is before the beginning, then we have an problem.  Sometimes this happens if the xmltv data is formed poorly.
							//The stop isn't set and we get a blank value
							if (p+1 < programs.Count) 
							{
								//Use the next program's start time as the stop time for this program
								stopStamp = this.XMLTVDate(programs[p+1]["start"].ToString());
							} 
							else 
							{
								//We are the last program for this channel.  Use the End of the Schedule as our stop time
								stopStamp = DateTime.Parse(stop);
							}
						}


						TimeSpan ts;
						ts = stopStamp.Subtract(startStamp);
						TimeSpan timediff = TimeSpan.Zero;
						bool printempty = false;
						// The gap check uses lastStopStamp from the previous programme, which may
						// belong to the previous channel. The p != 0 guard stops the first
						// programme of each channel from producing a gap entry. For example, a
						// stop at 20:00 followed by a start at 20:30 yields a no-data entry with
						// d=1800.
						if (startStamp != lastStopStamp) 
						{
							if (p != 0) 
							{
								printempty = true;
								timediff = startStamp.Subtract(lastStopStamp);
							}
						}
							
						if (p+1 < programs.Count) 
						{
							//Start checking programs beyond the first
							DateTime tmpStop = this.XMLTVDate(programs[p+1]["start"].ToString());

							// Overlap is trimmed to the next start. Because lastStopStamp takes
							// this trimmed stop, the next programme sees no gap.
							if (tmpStop < stopStamp)
							{
								//If our conversion of the data showed that the
								//next program started before the end of our 
								//current program, then set the End Time equal to
								//the beginning (start time) of the next program
								//This will keep the guide from having empty cells, and because
								//the next program will not slide all the digits out to the left.
								//The length of the segment these errors occur on is off
								//but it is usually only off by a couple of minutes and
								//is preferred to having out of whack schedule entries.
								stopStamp = tmpStop;
								ts = tmpStop.Subtract(startStamp);
							}
						}

						// Zero-length programmes emit nothing. They don't update lastStopStamp or
						// advance index, and any gap found before them is dropped.
						if (ts.TotalSeconds != 0) 
						{
							//If Total Seconds is zero, we're at the end of all programs for this 
							//channel, or there was no programming at all.
							if (ts.TotalMinutes > longProgramsDuration) 
							{
								if (longProgramsAreMovies)
									hasMovieTitlePrefix = true;
							}

							bool bIsDup = false;
							if (findDupes) 
							{
								string sChannelDupeMatch = string.Empty;
								if (dupeMatch == "episode") 
								{
									if (episodenum_list.Length > 0) 
									{
										string ep_num = episodenum_list[0]["episode-num_text"].ToString();
										sChannelDupeMatch = channelID + "\\" + title + "\\" + ep_num;
									}
								}
								else if (dupeMatch == "sub-title") 
								{
									if (subtitle.Length > 0) 
									{
										sChannelDupeMatch = channelID + "\\" + title + "\\" + subtitle;
									}
								} 
								else if (dupeMatch == "descriptiononly") 
								{
									if (desc.Length > 0 && subtitle.Length == 0) 
									{
										sChannelDupeMatch = channelID + "\\" + title + "\\" + desc;
									}
								}

								if (sChannelDupeMatch.Length > 0) 
								{
									string tmpVal = dic[sChannelDupeMatch];
									if (tmpVal == null) 
									{
										dic[sChannelDupeMatch] = index.ToString();
									}
									else 
									{
										// A duplicate's schedule entry points at the index of the
										// first airing with the same key, and no new <p> is
										// written for it. The key uses the title after prefix
										// stripping and HTML encoding.
										index_str = tmpVal;
										bIsDup = true;
									}
								}
							}
							
							//Figure out if any of the items in XMLTV are present
							string rtString = this.ColumnValue(XMLTV, programID, "rating", "value");
							string rsString = this.ColumnValue(XMLTV, programID, "rating", "system");
							if (rtString.Length > 0) 
							{
								// This builds a key of the form MSEPGR_<SYSTEM>_<VALUE>, e.g.
								// system X with value Y gives MSEPGR_X_Y. With no system it gives
								// MSEPGR_UNSPECIFIED_Y.
								string ratingMappingName = "MSEPGR_";
								if (rsString.Length > 0) 
								{
									ratingMappingName += rsString.ToUpper();
								} 
								else 
								{
									ratingMappingName += "UNSPECIFIED";
								}
								ratingMappingName += "_" + rtString.ToUpper();
								object rm = this.RatingMappings[ratingMappingName];
								ratingValue = this.Ratings[ratingMappingName];
								// A direct entry in Ratings wins. Otherwise RatingMapping.XML
								// redirects the key to another Ratings id through its mapto
								// attribute.
								if (ratingValue == null && rm != null) 
								{
									ratingValue = this.Ratings[rm.ToString()];
								}
							} 
							else 
							{
								ratingValue = null;
							}

							if (ratingValue != null) 
							{
								// Only one rating value is added per programme, so += yields a
								// single bit from Ratings.
								QS_rating += int.Parse(ratingValue.ToString());
							}

							//does the programme have a valid previously shown?
							bool hasPreviouslyShown = this.TableExists(XMLTV, programID, "previously-shown");
							//does the programme have a valid widescreen flag
							bool hasWideScreen = this.ColumnHasValue(XMLTV, programID, "video","aspect",WideScreenValues);
							
							//does the programme have a valid l HDTV flag
							bool hasHDTV = this.ColumnHasValue(XMLTV, programID, "video", HDTVelement, HDTVvalues);

							//does the programme have subtitles?
							bool hasSubtitles = this.ColumnHasValue(XMLTV, programID, "subtitles","type",cc);

							// Determing if the Program is a movie or not
							if (hasMovieTitlePrefix) 
							{
								if (markMovies) 
								{
									object progAttrMovie = this.ProgramAttributes["MSEPGA_MOVIE"];
									// Each attribute bit is added at most once per programme, so
									// the sums equal a bitwise OR of the flags.
									if (progAttrMovie != null) { QS_atr += int.Parse(progAttrMovie.ToString()); }
									
									object schedAttrMovie = this.ScheduleAttributes["MSEPGA_MOVIE"];
									if (schedAttrMovie != null) { QS_schedAtr += int.Parse(schedAttrMovie.ToString()); }
								}
							}

							if (hasPreviouslyShown) 
							{
								object progAttrRepeat = this.ProgramAttributes["MSEPGA_REPEAT"];
								if (progAttrRepeat != null) { QS_atr += int.Parse(progAttrRepeat.ToString()); }
								object schedAttrRepeat = this.ScheduleAttributes["MSEPGA_REPEAT"];
								if (schedAttrRepeat != null) { QS_schedAtr += int.Parse(schedAttrRepeat.ToString()); }
							}
							
							if (hasWideScreen) 
							{
								object progAttrLetterbox = this.ProgramAttributes["MSEPGA_LETTERBOX"];
								if (progAttrLetterbox != null) { QS_atr += int.Parse(progAttrLetterbox.ToString()); }
								object schedAttrLetterbox = this.ScheduleAttributes["MSEPGA_LETTERBOX"];
								if (schedAttrLetterbox != null) { QS_schedAtr += int.Parse(schedAttrLetterbox.ToString()); }
							}

							if (hasHDTV) 
							{
								object progAttrHDTV = this.ProgramAttributes["MSEPGA_HDTV"];
								if (progAttrHDTV != null) { QS_atr += int.Parse(progAttrHDTV.ToString()); }
								object schedAttrHDTV = this.ScheduleAttributes["MSEPGA_HDTV"];
								if (schedAttrHDTV != null) { QS_schedAtr += int.Parse(schedAttrHDTV.ToString()); }
							}

							if (hasSubtitles) 
							{
      							// Subtitles set only a schedule-entry attribute; there is no
      							// program-attribute counterpart here.
      							object schedAttrSubtitled = this.ScheduleAttributes["MSEPGA_SUBTITLED"];
								if (schedAttrSubtitled != null) { QS_schedAtr += int.Parse(schedAttrSubtitled.ToString()); }
							}

							if (bIsDup == false)
							{
								// The id comes from string.GetHashCode of start, title and
								// channel, so it is only as stable as that runtime's string hash.
								// Programmes sharing all three get the same id.
								string CRC = this.HashCode(startStamp, title, channelID);

								programsString.Append("<p i=\"" + CRC + "\"" + " index=\"" + index.ToString() + "\"" + " d=\"" + desc + "\" t=\"" + title + "\" se=\"" + CRC + "\" ");
								if (subtitle.Length == 0) 
								{
									programsString.Append("k=\"1\" ");
								} 
								else 
								{
									programsString.Append("e=\"" + subtitle + "\" ");
								}

								DataRow[] CategoriesList = XMLTV.Tables["category"].Select("programme_Id = " + programID);
								int catCount = 0;

								// The movie category always takes c1. The attribute cap is three.
								if (hasMovieTitlePrefix) 
								{
									catCount++;
									programsString.Append("c" + catCount + "=\"" + MovieCat + "\" ");
								}
								
								// Only the first three category rows are examined. An unknown name
								// uses up one of those slots without emitting a cN attribute.
								for (int cat2 = 0; cat2 < CategoriesList.Length && cat2 < 3 && catCount <3; cat2++) 
								{
									string catName;
									try 
									{
										catName = CategoriesList[cat2]["category_Column"].ToString();
									} 
									catch {catName = string.Empty; }
									object o;
									if (catName.Length >0) 
									{
										o = Categories[catName];
										// Unknown names are stored with a null value so they can
										// be reported after all output is built.
										seenCategories[catName] = o;
									} 
									else 
										o = null;

									if (o != null) 
									{
										catCount++;
										programsString.Append("c" + catCount + "=\"" + o.ToString() + "\" ");
									}
								}

								programsString.Append(" a=\"" + QS_atr.ToString() + "\" ");  
								programsString.Append(" rt=\"" + QS_rating.ToString() + "\" ");
								programsString.Append(" p=\"0\" />\n");

							}

							// The gap entry is appended before this programme's entry so schedule
							// entries stay in time order. Its p="0" points at the default no-data
							// programme at index 0.
							if (printempty) 
							{
								csm.sb.Append("<se p=\"" + 0 + "\" progr=\"" + NoDataTitle
									+ "\" d=\"" + timediff.TotalSeconds + "\" a=\"0\" />");
								csm.Count++;
							}

							lastStopStamp = stopStamp;


							//Add the Schedule entries for the specified channel
							csm.sb.Append("<se p=\"" + index_str + "\" progr=\"" + title + "\" d=\"" + ts.TotalSeconds + "\" "); 
							csm.sb.Append(" a=\"" + QS_schedAtr.ToString() + "\" ");  
							csm.sb.Append(" />\n");
							csm.Count++;
							// Duplicates don't advance index, so index always equals the number of
							// <p> elements written, including the default one. That count becomes
							// the programs ct at 565.
							if (bIsDup == false)
								index++;
						}
					}
				}
			}

			//We know how many programs there are, and where the Schedule started with this one.
			foreach (ChannelScheduleMapping csm2 in channelSchedules)
			{
				string startDateasString = csm2.startDate.ToString("s");
				string ioffset = csm2.ServiceChannelOffset.ToString();

				// The header is inserted only after every entry is counted, so ct is the final
				// count. io is the channel's row position among the tune requests.
				csm2.sb.Insert(0, "<ses ct=\"" + csm2.Count.ToString() + "\" name=\"" + System.Web.HttpUtility.HtmlEncode(csm2.Channel_ID) + "\" io=\"" + ioffset + "\" start=\"" + startDateasString + "\">");
				csm2.sb.Append("</ses>");
			}
			
			//Since we will now have added scheduling entries, go back to the beginning and set the ct=\"\"> in 
			//the Program XMLtag equal to the correct count
			programsString.Insert(0,"<programs ct=\"" + index.ToString() + "\">");
			programsString.Append("</programs>");

			programsString.Append("<scheduleEntries xmlns:sql=\"urn:schemas-microsoft-com:xml-sql\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
			foreach (ChannelScheduleMapping csm2 in channelSchedules)
			{
				programsString.Append(csm2.sb.ToString());
			}
			programsString.Append("</scheduleEntries>");

			if (seenCategories.IndexOfValue(null) > -1) 
			{
				Console.WriteLine("The following Categories were not found in Categories.txt");
				for (int x=0;x<seenCategories.Count;x++) 
				{
					if (seenCategories[seenCategories.GetKey(x)] == null)
						Console.WriteLine(seenCategories.GetKey(x));

				}
			}

			return programsString.ToString();
		}

		private string ColumnValue(DataSet XMLTV, string ProgrammeID, string TableName, string ColumnName)
		{
			object o;
			string sval = string.Empty;
			// ProgrammeID goes into the filter unquoted, so it must be numeric.
			DataRow[] Elements = XMLTV.Tables[TableName].Select("programme_Id = " + ProgrammeID);
			// Returns the first non-empty value across the programme's rows. A missing column
			// throws and is skipped, and the result is empty when nothing matches.
			for(int i=0;i<Elements.Length && sval.Length == 0; i++) 
			{
				try 
				{
					o = Elements[i][ColumnName];
					sval = o.ToString();
				} 
				catch {}
			}
			return sval;
		}
		
		private bool ColumnHasValue(DataSet XMLTV, string ProgrammeID, string TableName, string ColumnName, string[] MatchItems)
		{
			string s;
			bool rVal = false;
			DataRow[] SomeList = XMLTV.Tables[TableName].Select("programme_Id = " + ProgrammeID);
			for(int p=0;p<SomeList.Length;p++) 
			{
				try 
				{
					s = SomeList[p][ColumnName].ToString();
					for(int i=0;i<MatchItems.Length;i++) 
					{
						// The match is case-insensitive. With an empty MatchItems, or a missing
						// column such as an empty HDTVelement, the result is false.
						if (string.Compare(s, MatchItems[i], true) == 0) 
						{
							rVal = true;
						}
					}
				}	catch {}
			}
			return rVal;
		}

		private bool TableExists(DataSet XMLTV, string ProgrammeID, string TableName)
		{
			bool rVal = false;
			// Returns true when the named table has at least one row for the programme.
			DataRow[] Elements = XMLTV.Tables[TableName].Select("programme_Id = " + ProgrammeID);
			if (Elements.Length > 0) 
			{
				rVal = true;
			}
			return rVal;
		}

		/// <summary>
		/// This function takes all of the Virtual Channels and makes them into a TuneRequest 
		/// xml string to be used in the XML EPG file.
		/// </summary>
		/// <param name="channels">Sorted list of all of the channels in the XMTV file.</param>
		/// <returns></returns>
		private string GetTuneRequests(DataView channels) 
		{
			StringBuilder trString = new StringBuilder(40);

			trString.Append("<tuneRequests ct=\"" + channels.Count.ToString() + "\" xmlns:sql=\"urn:schemas-microsoft-com:xml-sql\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
			for (int c = 0;c<channels.Count;c++) 
			{
				string cname = channels[c]["name"].ToString();
				string vc = channels[c]["virtualchannel"].ToString();
				string id = cname.GetHashCode().ToString();
				string cnameXml = System.Web.HttpUtility.HtmlEncode(cname);

				trString.Append("<tr xsi:type=\"trGenericType\" number=\"" + vc + "\" a=\"1\">");
				trString.Append("<s name=\"" + cnameXml + "\" " + "call_sign=\"" + cnameXml + "\" " + 
					"id=\"" + id + "\" virtualchannelnumber=\"" + vc + "\" ppv=\"0\" ");
				trString.Append("/></tr>\n");

				ChannelScheduleMapping csp = new ChannelScheduleMapping();
				csp.ServiceChannelOffset = c;
				// int.Parse sits outside the try, so a non-numeric virtualchannel aborts the
				// build.
				csp.VirtualChannelNumber = int.Parse(vc);
				try 
				{
					// The first definition of a virtual channel is kept, and later ones are
					// reported and not registered. Any other exception is swallowed without
					// output.
					this.ChannelScheduleMapManager.Add(csp.VirtualChannelNumber.ToString(), csp);
				} 
				catch (Exception ex)
				{
					if (ex.Message.Substring(0,"Item has already been added.".Length) == "Item has already been added.") 
					{
						System.Console.WriteLine("Virtual Channel {0} is already defined in your ChannelInfo file.  Virtual Channels can only be defined once.", vc);
					}
				}
			}
			trString.Append("</tuneRequests>");

			return trString.ToString();
		}

		private string GetHeader(string start, string stop)
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "header.txt");
			string s=SR.ReadToEnd();
			SR.Close();
			// header.txt is a format string: {0} is the start and {1} the stop. Literal braces in
			// it must be doubled.
			s = string.Format(s,start,stop);
			return s;
		}
		private string GetFooter()
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "footer.txt");
			string s=SR.ReadToEnd();
			SR.Close();
			return s;
		}

		private string GetCategories()
		{
			StreamReader SR;
			SR = new StreamReader(basedir + "categories.txt", System.Text.Encoding.Default);
			string s=SR.ReadToEnd();
			SR.Close();
			System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
			// With a null resolver, external DTDs and entities are not fetched while loading the
			// file.
			xd.XmlResolver = null;
			int topcat = 0;
			xd.LoadXml(s);
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
				int valnum = topcat;
				try
				{
					// A node without qgtag throws and is skipped. If no node is tagged MOVIE,
					// MovieCat stays 0.
					if (string.Compare(n.Attributes.GetNamedItem("qgtag").InnerText,"MOVIE",true) == 0)
					{
						MovieCat = valnum;
					}
				} catch {}
				// A duplicate top-level name is not caught and aborts loading. Duplicate child
				// names at 732 are ignored.
				this.Categories.Add(n.Attributes.GetNamedItem("value").InnerText, valnum);
				topcat += 1;
			}
			topcat = 0;
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
				int valnum = 0;
				foreach(System.Xml.XmlNode n2 in n.ChildNodes)
				{
					// A child category's value packs its position under the parent into the upper
					// bits and the parent's position into the low 8 bits. For example, the third
					// child (valnum 2) of top category 5 gives (2 << 8) | 5 = 517. The first child
					// (valnum 0) gets the same value as its parent, and parents only stay distinct
					// while there are fewer than 256 top categories.
					int subval = (valnum << 8)  | topcat;
					try 
					{
						this.Categories.Add(n2.Attributes.GetNamedItem("value").InnerText, subval);
					}
					catch {}
					valnum += 1;
				}
				topcat += 1;
			}
			// The raw file text is returned and written into the guide verbatim.
			return s;
		}

		private string GetProgramAttributes()
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "programAttributes.txt");
			string s=SR.ReadToEnd();
			SR.Close();
			System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
			xd.XmlResolver = null;
			int c = 0;
			xd.LoadXml(s);
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
			    // Comment nodes have no attributes and are skipped so they use no bit.
			    if (n.GetType().FullName != "System.Xml.XmlComment") 
				{
					try 
					{
						// Each attribute gets its own bit, and c advances only on success so
						// failed nodes use no bit. C# masks the shift count to 5 bits, so a 33rd
						// entry gets 1 << 32 == 1 and repeats the first bit.
						this.ProgramAttributes.Add(n.Attributes.GetNamedItem("id").InnerText, 1 << c);
						c++;
					} 
					catch (Exception e) 
					{
						Console.WriteLine("Could not process Program Attribute {0}: {1}", c + 1, n.ToString());
						Console.WriteLine(e.Message);
					}
				}
			}
			return s;
		}

		private string GetProgramRatingAttributes()
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "programRatingAttributes.txt");
			string s=SR.ReadToEnd();
			SR.Close();
			System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
			xd.XmlResolver = null;
			int c = 0;
			xd.LoadXml(s);
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
				if (n.GetType().FullName != "System.Xml.XmlComment")
				{
					try 
					{
						this.Ratings.Add(n.Attributes.GetNamedItem("id").InnerText, 1 << c);
						c++;
					} 
					catch (Exception e) 
					{
						Console.WriteLine("Could not process Rating Attribute {0}: {1}", c + 1, n.ToString());
						Console.WriteLine(e.Message);
					}
				}
			}
			return s;
		}

		private void LoadRatingMapping()
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "RatingMapping.XML");
			string s=SR.ReadToEnd();
			SR.Close();
			System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
			xd.XmlResolver = null;
			int c = 0;
			xd.LoadXml(s);
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
				if (n.GetType().FullName != "System.Xml.XmlComment")
				{
					try 
					{
						this.RatingMappings.Add(n.Attributes.GetNamedItem("id").InnerText, 
							n.Attributes.GetNamedItem("mapto").InnerText);
						c++;
					} 
					catch (Exception e) 
					{
						Console.WriteLine("Could not process Rating Mapping {0}: {1}", c + 1, n.ToString());
						Console.WriteLine(e.Message);
					}
				}
			}
		}

		private string GetScheduleEntryAttributes()
		{
			StreamReader SR;
			SR = File.OpenText(basedir + "scheduleEntryAttributes.txt");
			string s=SR.ReadToEnd();
			SR.Close();
			System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
			xd.XmlResolver = null;
			int c = 0;
			xd.LoadXml(s);
			foreach(System.Xml.XmlNode n in xd.FirstChild.ChildNodes)
			{
				if (n.GetType().FullName != "System.Xml.XmlComment")
				{
					try 
					{
						this.ScheduleAttributes.Add(n.Attributes.GetNamedItem("id").InnerText, 1 << c);
						c++;
					} 
					catch (Exception e) 
					{
						Console.WriteLine("Could not process Schedule Attribute {0}: {1}", c + 1, n.ToString());
						Console.WriteLine(e.Message);
					}
				}
			}
			return s;
		}

		private string HashCode(DateTime xDate, string xTitle, string xChannel)
		{
			string s = xDate.ToString() + xTitle + xChannel;
			// Dropping the sign maps -12345 and 12345 to the same text "12345".
			return s.GetHashCode().ToString().Replace("-","");  // The minus sign is illegal, replace with nothing
		}
	}
}
