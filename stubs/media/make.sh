#!/bin/sh
# Documents how the sample media in stubs/media/ (and the placeholder JPEGs in
# src/SyriRa-master/DllRtspServerMan/image/) were generated. Not run by the build.
# Run from the repository root: sh stubs/media/make.sh
set -e
M=stubs/media
I=src/SyriRa-master/DllRtspServerMan/image
C="-hide_banner -loglevel error -y"

# H.264 Annex-B, baseline, 320x240, 10 fps, 2 s, IDR every 10 frames, SPS/PPS before every IDR, no B-frames,
# x264's version SEI (NAL 6) removed
ffmpeg $C -f lavfi -i testsrc=size=320x240:rate=10:duration=2 -c:v libx264 -profile:v baseline -pix_fmt yuv420p \
  -bf 0 -g 10 -x264-params repeat-headers=1:keyint=10:min-keyint=10:scenecut=0:slices=1:threads=1 -crf 30 \
  -bitexact -map_metadata -1 -bsf:v filter_units=remove_types=6 -f h264 $M/h264.264

# HEVC Annex-B, 320x240, 10 fps, 2 s, IRAP every 10 frames, VPS/SPS/PPS before every IRAP, no B-frames,
# closed GOP so every IRAP is an IDR
ffmpeg $C -f lavfi -i testsrc=size=320x240:rate=10:duration=2 -c:v libx265 -pix_fmt yuv420p \
  -x265-params repeat-headers=1:keyint=10:min-keyint=10:scenecut=0:bframes=0:open-gop=0:slices=1:frame-threads=1:info=0:log-level=error -crf 32 \
  -bitexact -map_metadata -1 -f hevc $M/h265.265

# MJPEG: concatenated baseline JPEGs, 320x240, 10 fps, 2 s. SMPTE bars with a white block moving
# 16 px per frame (testsrc is ~100 KB even at q 10, this stays under 60 KB)
ffmpeg $C -f lavfi -i "smptebars=size=320x240:rate=10:duration=2[b];color=c=white:size=16x48:rate=10[w];[b][w]overlay=x='n*16':y=96:shortest=1" \
  -c:v mjpeg -huffman default -pix_fmt yuvj420p -q:v 10 \
  -bitexact -map_metadata -1 -f mjpeg $M/mjpeg.mjpeg

# G.711 mu-law WAV, 8 kHz mono, 2 s of 440 Hz
ffmpeg $C -f lavfi -i sine=frequency=440:sample_rate=8000:duration=2 -ac 1 -ar 8000 -c:a pcm_mulaw \
  -bitexact -map_metadata -1 $M/pcmu.wav

# 16-bit LE PCM WAV, 8 kHz mono, 2 s of 1000 Hz
ffmpeg $C -f lavfi -i sine=frequency=1000:sample_rate=8000:duration=2 -ac 1 -ar 8000 -c:a pcm_s16le \
  -bitexact -map_metadata -1 $M/pcm.wav

# Placeholder images: blank 320x240 baseline JPEGs, different gray levels
mkdir -p $I
ffmpeg $C -f lavfi -i color=c=0x202020:size=320x240 -frames:v 1 -c:v mjpeg -huffman default -pix_fmt yuvj420p -q:v 31 \
  -bitexact -map_metadata -1 -f image2 $I/HD_MSG.jpg
ffmpeg $C -f lavfi -i color=c=0x000000:size=320x240 -frames:v 1 -c:v mjpeg -huffman default -pix_fmt yuvj420p -q:v 31 \
  -bitexact -map_metadata -1 -f image2 $I/EndFrame_MSG.jpg
ffmpeg $C -f lavfi -i color=c=0x808080:size=320x240 -frames:v 1 -c:v mjpeg -huffman default -pix_fmt yuvj420p -q:v 31 \
  -bitexact -map_metadata -1 -f image2 $I/NotSupportCodec_MSG.jpg
