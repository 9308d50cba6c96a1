#!/bin/bash
# 带替身启动安装器（这台机器连不上真正的服务器，也没有 Windows）：
# 编译安装器和 stubs/，在给定的文件夹（不给就新建一个示例文件夹）上起替身服务器，
# 再在 Xvfb 下（已有 DISPLAY 就用它）启动安装器。
# 用法：bash stubs/run.sh [服务器文件夹]
set -e
cd "$(dirname "$0")/.."
dotnet build src/PclInstaller.csproj -nologo -v q
dotnet build stubs/Stubs.csproj -nologo -v q
stub=$PWD/stubs/bin/Debug/net48/Stubs.exe
data=$1
if [ -z "$data" ]; then
  data=$(mktemp -d /tmp/pcl-server.XXXX)
  # 官方公告：里面有官方网盘的分享链接
  mkdir -p "$data/afdian.com/api/post" "$data/meloong.com"
  echo "PCL 官方下载：https://pan.meloong.com/s/demo" > "$data/afdian.com/api/post/0164034c016c11ebafcb52540025c377.txt"
  echo "<html><title>PCL 官网（替身）</title></html>" > "$data/meloong.com/pcl"
  # 官方网盘分享 demo：.NET Framework 4.8 安装程序和一个官方 zip（里面是启动器）
  share=$data/pan.meloong.com/s/demo
  mkdir -p "$share"
  printf 'u1001\n龙腾猫跃\n' > "$share/owner.txt"
  cp "$stub" "$share/ndp48-x86-x64-allos-enu.exe"
  pkg=$(mktemp -d)
  cp "$stub" "$pkg/Plain Craft Launcher 2.exe"
  (cd "$pkg" && python3 -m zipfile -c "$share/Plain Craft Launcher 2.zip" "Plain Craft Launcher 2.exe")
  # 社区版一个发布版本：exe 附件是空的（坏的地址），zip 附件能用
  rel=$data/github.com/PCL-Community/PCL-CE/releases/download/2.12.3
  mkdir -p "$rel"
  echo "需要 .NET 10 桌面运行时" > "$rel/notes.txt"
  : > "$rel/PCL2_CE_x64.exe"
  cp "$share/Plain Craft Launcher 2.zip" "$rel/PCL2_CE_x64.zip"
  # 微软的 .NET 10 桌面运行时下载
  mkdir -p "$data/aka.ms/dotnet/10.0"
  cp "$stub" "$data/aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe"
fi
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mono "$stub" serve "$data" "$port" &
server=$!
trap 'kill $server' EXIT
export PCL_SETUP_SERVER=http://127.0.0.1:$port
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$(mktemp -d /tmp/pcl-registry.XXXX)}
export PATH=$PWD/stubs:$PATH
echo "服务器文件夹：$data  注册表：$MONO_REGISTRY_PATH"
if [ -n "$DISPLAY" ]; then
  mono src/bin/Debug/net48/PclInstaller.exe
else
  xvfb-run -a mono src/bin/Debug/net48/PclInstaller.exe
fi
