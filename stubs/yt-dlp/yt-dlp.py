#!/usr/bin/env python3
"""Stand-in for yt-dlp together with YouTube, which cannot be reached here.

It takes only the options the program passes and prints what yt-dlp prints for them. Its
"YouTube" is the folder named by YTDLP_STUB_SITE: media files and index.json
  {"videos": [{"id", "title", "channel", "duration", "file", "thumbnail" (optional)}],
   "playlists": [{"id", "title", "videos": [video ids]}]}
Audio extraction and conversion to another container go to the real ffmpeg in --ffmpeg-location.
"""
import json, os, re, subprocess, sys, time
from urllib.parse import urlparse, parse_qs

VERSION = "2025.06.09"
VALUE_OPTIONS = {"--ffmpeg-location", "--sleep-interval", "-o", "-f", "--merge-output-format", "--audio-format", "--cookies"}
FLAGS = {"--newline", "-J", "--flat-playlist", "-x", "--version"}
STEPS, STEP_SECONDS = 40, 0.2


def fail(message):
    print("ERROR: " + message, file=sys.stderr, flush=True)
    sys.exit(1)


def load_site():
    site = os.environ.get("YTDLP_STUB_SITE") or fail("YTDLP_STUB_SITE is not set")
    with open(os.path.join(site, "index.json"), encoding="utf-8") as f:
        index = json.load(f)
    return site, {v["id"]: v for v in index.get("videos", [])}, {p["id"]: p for p in index.get("playlists", [])}


def watch_url(video_id):
    return "https://www.youtube.com/watch?v=" + video_id


def thumbnails(site, video):
    return [{"url": "file://" + os.path.abspath(os.path.join(site, video["thumbnail"]))}] if video.get("thumbnail") else []


def video_entry(site, video):
    return {"_type": "url", "ie_key": "Youtube", "id": video["id"], "url": watch_url(video["id"]), "title": video["title"],
            "channel": video.get("channel"), "duration": video.get("duration"), "thumbnails": thumbnails(site, video)}


def playlist_info(site, videos, playlist):
    entries = [video_entry(site, videos[i]) if i in videos else {"_type": "url", "ie_key": "Youtube", "id": i, "url": watch_url(i)}
               for i in playlist["videos"]]
    return {"_type": "playlist", "id": playlist["id"], "title": playlist["title"],
            "webpage_url": "https://www.youtube.com/playlist?list=" + playlist["id"], "entries": entries}


def matches(query, title):
    return all(word in title.lower() for word in query.lower().split())


def resolve(target, site, videos, playlists):
    """Gives ("video", video) or ("playlist", info) for a target, or fails as yt-dlp does."""
    search = re.match(r"ytsearch(\d*):(.*)", target, re.S)
    if search:
        found = [video_entry(site, v) for v in videos.values() if matches(search.group(2), v["title"])]
        return "playlist", {"_type": "playlist", "id": search.group(2), "title": search.group(2),
                            "entries": found[:int(search.group(1) or 1)]}
    url = urlparse(target)
    query = parse_qs(url.query)
    host = url.netloc.lower().removeprefix("www.").removeprefix("m.")
    if host == "youtube.com" and url.path == "/results":
        text = query.get("search_query", [""])[0]
        found = []
        for p in playlists.values():
            if matches(text, p["title"]):
                first = videos.get(p["videos"][0]) if p["videos"] else None
                found.append({"_type": "url", "ie_key": "YoutubeTab", "id": p["id"], "title": p["title"],
                              "url": "https://www.youtube.com/playlist?list=" + p["id"],
                              "channel": first.get("channel") if first else None,
                              "thumbnails": thumbnails(site, first) if first else []})
        return "playlist", {"_type": "playlist", "id": text, "title": text, "entries": found}
    if host == "youtube.com" and url.path == "/playlist":
        list_id = query.get("list", [""])[0]
        if list_id not in playlists:
            fail(f"[youtube:tab] {list_id}: The playlist does not exist.")
        return "playlist", playlist_info(site, videos, playlists[list_id])
    if host == "youtube.com" and url.path == "/watch":
        video_id = query.get("v", [""])[0]
    elif host == "youtu.be":
        video_id = url.path.strip("/")
    else:
        fail(f"Unsupported URL: {target}")
    if video_id not in videos:
        fail(f"[youtube] {video_id}: Video unavailable")
    return "video", videos[video_id]


def check_cookies(path):
    try:
        with open(path, encoding="utf-8") as f:
            lines = f.read().splitlines()
    except OSError as e:
        fail(f"[Errno {e.errno}] {e.strerror}: '{path}'")
    for line in lines:
        if line.strip() and not line.startswith("#") and len(line.split("\t")) != 7:
            fail(f"'{path}' does not look like a Netscape format cookies file")


def size_text(n):
    for unit in ("B", "KiB", "MiB", "GiB"):
        if n < 1024 or unit == "GiB":
            return f"{n:.2f}{unit}"
        n /= 1024


def ffmpeg(location, *args):
    exe = next((p for p in (os.path.join(location, "ffmpeg.exe"), os.path.join(location, "ffmpeg")) if os.path.isfile(p)), "ffmpeg")
    result = subprocess.run([exe, "-y", "-loglevel", "error", *args], capture_output=True, text=True)
    if result.returncode != 0:
        fail("Postprocessing: " + (result.stderr.strip().splitlines() or ["ffmpeg failed"])[-1])


def download(site, video, options):
    source = os.path.join(site, video["file"])
    ext = os.path.splitext(source)[1].lstrip(".")
    if "--sleep-interval" in options:
        seconds = float(options["--sleep-interval"])
        print(f"[download] Sleeping {seconds:.2f} seconds ...", flush=True)
        time.sleep(seconds)
    print(f"[youtube] Extracting URL: {watch_url(video['id'])}", flush=True)
    print(f"[info] {video['id']}: Downloading 1 format(s): {options.get('-f', 'best')}", flush=True)
    name = video["title"].replace("/", "⧸")
    path = options.get("-o", "%(title)s [%(id)s].%(ext)s").replace("%(title)s", name).replace("%(id)s", video["id"]).replace("%(ext)s", ext)
    try:
        if os.path.dirname(path):
            os.makedirs(os.path.dirname(path), exist_ok=True)
        target = open(path + ".part", "wb")
    except OSError as e:
        fail(f"unable to open for writing: [Errno {e.errno}] {e.strerror}: '{path}.part'")
    print(f"[download] Destination: {path}", flush=True)
    total = os.path.getsize(source)
    chunk = max(1, -(-total // STEPS))
    started = time.monotonic()
    with open(source, "rb") as src, target:
        done = 0
        while data := src.read(chunk):
            target.write(data)
            done += len(data)
            time.sleep(STEP_SECONDS)
            elapsed = time.monotonic() - started
            speed = done / elapsed
            eta = int((total - done) / speed)
            print(f"[download] {100 * done / total:5.1f}% of {size_text(total):>10} at {size_text(speed):>10}/s ETA {eta // 60:02d}:{eta % 60:02d}", flush=True)
    os.replace(path + ".part", path)
    elapsed = time.monotonic() - started
    print(f"[download] 100% of {size_text(total):>10} in {time.strftime('%H:%M:%S', time.gmtime(elapsed))} at {size_text(total / elapsed)}/s", flush=True)

    location = options.get("--ffmpeg-location", "")
    base = os.path.splitext(path)[0]
    if "-x" in options:
        audio = base + "." + options.get("--audio-format", "mp3")
        print(f"[ExtractAudio] Destination: {audio}", flush=True)
        ffmpeg(location, "-i", path, "-vn", audio)
        os.remove(path)
        print(f"Deleting original file {path} (pass -k to keep)", flush=True)
    elif options.get("--merge-output-format", ext) != ext:
        merged = base + "." + options["--merge-output-format"]
        print(f'[Merger] Merging formats into "{merged}"', flush=True)
        ffmpeg(location, "-i", path, merged)
        os.remove(path)


def main(argv):
    options, targets = {}, []
    i = 0
    while i < len(argv):
        arg = argv[i]
        if arg in VALUE_OPTIONS and i + 1 < len(argv):
            options[arg] = argv[i + 1]
            i += 2
            continue
        if arg in FLAGS:
            options[arg] = True
        elif arg.startswith("-"):
            print(f"yt-dlp: error: no such option: {arg}", file=sys.stderr)
            sys.exit(2)
        else:
            targets.append(arg)
        i += 1
    if "--version" in options:
        print(VERSION)
        return
    if not targets:
        print("yt-dlp: error: You must provide at least one URL.", file=sys.stderr)
        sys.exit(2)
    site, videos, playlists = load_site()
    if "--cookies" in options:
        check_cookies(options["--cookies"])
    for target in targets:
        kind, info = resolve(target, site, videos, playlists)
        if "-J" in options:
            if kind == "video":
                info = {**info, "webpage_url": watch_url(info["id"]), "thumbnails": thumbnails(site, info)}
            print(json.dumps(info, ensure_ascii=False), flush=True)
        elif kind == "video":
            download(site, info, options)
        else:
            for entry in info["entries"]:
                download(site, resolve(entry["url"], site, videos, playlists)[1], options)


if __name__ == "__main__":
    main(sys.argv[1:])
